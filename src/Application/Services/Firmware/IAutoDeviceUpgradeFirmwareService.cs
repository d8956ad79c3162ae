/*
 * Upgrades an AMC's firmware from a stream; the cancellation token defaults when omitted.
 */
using Ixdalin.AmcGateway.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
	internal interface IAutoDeviceUpgradeFirmwareService
	{
		Task AutoUpgradeAsync(AmcEndpoint amcEndpoint, Stream firmware, CancellationToken cancellationToken = default);
	}
}
