/*
 * Enrolls a master key on an AMC endpoint, with an optional cancellation token.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Credentials
{
	internal interface IEnrollCustomKeyService
	{
		Task EnrollCustomKeyAsync(AmcEndpoint amcEndpoint, byte[] masterKey, CancellationToken cancellationToken = default);
	}
}
