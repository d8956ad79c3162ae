/*
 * Asks an AMC whether it supports SmartSec and whether an HSC session is active. Both calls take
 * an optional cancellation token.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Capabilities
{
	internal interface IDeviceCapabilitiesService
	{
		Task<bool> IsSmartSecSupportedAsync(AmcEndpoint amcEndpoint, CancellationToken cancellationToken = default);

		Task<bool> IsHscSessionActiveAsync(AmcEndpoint amcEndpoint, CancellationToken cancellationToken = default);
	}
}
