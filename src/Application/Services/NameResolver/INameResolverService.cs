/*
 * Resolves a DNS endpoint to an IP endpoint. The result is nullable, and the call takes an
 * optional cancellation token.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.NameResolver
{
	internal interface INameResolverService
	{
		Task<IPEndPoint?> ResolveAsync(DnsEndPoint dnsEndpoint, CancellationToken cancellationToken = default);
	}
}
