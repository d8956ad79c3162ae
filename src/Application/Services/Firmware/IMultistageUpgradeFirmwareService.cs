/*
 * Upgrades an AMC's firmware from a stream in multiple stages, with an optional cancellation
 * token.
 */
using Ixdalin.AmcGateway.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
	internal interface IMultistageUpgradeFirmwareService
	{
		Task MultistageUpgradeAsync(AmcEndpoint amcEndpoint, Stream firmware, CancellationToken cancellationToken = default);
	}
}
