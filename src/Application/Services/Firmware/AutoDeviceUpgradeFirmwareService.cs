/*
 * Upgrades a device by handing the endpoint, image stream and token unchanged to the multistage
 * upgrade service and returning that service's task, so any choice of stages and any failure come
 * from that service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
    /// <summary>
    /// Upgrades a device in as many stages as it needs.
    /// </summary>
    internal sealed class AutoDeviceUpgradeFirmwareService : IAutoDeviceUpgradeFirmwareService
    {
        private readonly IMultistageUpgradeFirmwareService _multistageUpgradeFirmwareService;

        public AutoDeviceUpgradeFirmwareService(IMultistageUpgradeFirmwareService multistageUpgradeFirmwareService)
        {
            _multistageUpgradeFirmwareService = multistageUpgradeFirmwareService ?? throw new ArgumentNullException(nameof(multistageUpgradeFirmwareService));
        }

        public Task AutoUpgradeAsync(AmcEndpoint amcEndpoint, Stream firmware, CancellationToken cancellationToken = default)
        {
            // Returned without await, so the caller gets the same task and its exceptions.
            return _multistageUpgradeFirmwareService.MultistageUpgradeAsync(amcEndpoint, firmware, cancellationToken);
        }
    }
}
