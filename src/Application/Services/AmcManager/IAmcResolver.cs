/*
 * Looks up an AMC's telegram pipeline by id and direction, or an AMC id from a DNS endpoint. Both
 * results may be null.
 */
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.Net.Amc.Communications;
using System.Net;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.AmcManager
{
	internal interface IAmcResolver
	{
		Task<ITelegramPipeline?> TryGetPipelineAsync(string amcId, Direction direction);
		Task<string?> TryResolveAsync(DnsEndPoint endpoint);
	}
}
