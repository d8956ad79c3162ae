/*
 * Upgrades a device's firmware in up to two stages. The device is resolved and its current
 * firmware version is read. If no bootloader version is reported, a cold start runs and the
 * version is read again, and the upgrade fails if the bootloader version is still missing. When
 * the device's bootloader major version is below 49 and the new image's major version is above 49,
 * an intermediate bootloader image is flashed first, followed by the supplied firmware. One
 * DefaultHardwareKeyProvider created at construction is shared by the version client, the
 * cold-start client and the upgrade service. The upgrade service also receives a RetryPolicy whose
 * predicate matches only TimeoutException.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Microsoft.Extensions.Logging;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
    internal sealed class MultistageUpgradeFirmwareService : IMultistageUpgradeFirmwareService
    {
        /// <summary>
        /// This threshold is compared against both the device's bootloader major version and the
        /// new image's major version; see the check in MultistageUpgradeAsync.
        /// </summary>
        private const int _bootloaderMajorVersion = 49;
        /// <summary>
        /// Passed as the limit to the RetryPolicy built in the constructor.
        /// </summary>
        private const int _maxRetries = 2;
        private readonly ILogger<MultistageUpgradeFirmwareService> _logger;
        private readonly INameResolverService _nameResolver;
        private readonly IIntermediateBootloaderProvider _bootloaderProvider;
        /// <summary>
        /// Called once per upgrade with the shared key provider and retry policy to create the
        /// service that performs both flashing stages.
        /// </summary>
        private readonly Func<IDeviceCommunicationKeyProvider, RetryPolicy, IDeviceUpgradeFirmwareService> _firmwareServiceFactory;
        /// <summary>
        /// Delay after the cold-start command, spent before its session is disposed and before the
        /// version is read again; the public constructor sets it to 2 seconds.
        /// </summary>
        private readonly TimeSpan _waitTimeSpan;
        private readonly RetryPolicy _retryPolicy;
        private readonly IFirmwareClientFactory _firmwareClientFactory;
        private readonly IDeviceManagementClientFactory _deviceManagementClientFactory;
        private readonly DefaultHardwareKeyProvider _defaultHardwareKeyProvider;

        public MultistageUpgradeFirmwareService(
                                                ILogger<MultistageUpgradeFirmwareService> logger, 
                                                INameResolverService nameResolver, 
                                                IIntermediateBootloaderProvider bootloaderProvider,
                                                Func<IDeviceCommunicationKeyProvider, RetryPolicy, IDeviceUpgradeFirmwareService> firmwareServiceFactory,
                                                Func<IDeviceCommunicationKeyProvider, IDeviceManagementClientFactory> dmClientFactoryBuilder,
                                                Func<IDeviceCommunicationKeyProvider, IFirmwareClientFactory> firmwareClientFactoryBuilder) : this(logger, 
                                                                                                                                                   nameResolver, 
                                                                                                                                                   bootloaderProvider, 
                                                                                                                                                   firmwareServiceFactory, 
                                                                                                                                                   dmClientFactoryBuilder, 
                                                                                                                                                   firmwareClientFactoryBuilder,
                                                                                                                                                   TimeSpan.FromSeconds(2))
        {
        }

        /// <summary>
        /// Validates every dependency, then creates the key provider and hands it to both factory
        /// builders, so all clients of this instance share it. The builders are called only here
        /// and are not stored.
        /// </summary>
        internal MultistageUpgradeFirmwareService(
                                                ILogger<MultistageUpgradeFirmwareService> logger, 
                                                INameResolverService nameResolver,
                                                IIntermediateBootloaderProvider bootloaderProvider,
                                                Func<IDeviceCommunicationKeyProvider, RetryPolicy, IDeviceUpgradeFirmwareService> firmwareServiceFactory,
                                                Func<IDeviceCommunicationKeyProvider, IDeviceManagementClientFactory> dmClientFactoryBuilder,
                                                Func<IDeviceCommunicationKeyProvider, IFirmwareClientFactory> firmwareClientFactoryBuilder,
                                                TimeSpan waitTimeSpan)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _bootloaderProvider = bootloaderProvider ?? throw new ArgumentNullException(nameof(bootloaderProvider));
            _firmwareServiceFactory = firmwareServiceFactory ?? throw new ArgumentNullException(nameof(firmwareServiceFactory));
            if (dmClientFactoryBuilder == null) { throw new ArgumentNullException(nameof(dmClientFactoryBuilder)); }
            if (firmwareClientFactoryBuilder == null) { throw new ArgumentNullException(nameof(firmwareClientFactoryBuilder)); }

            _waitTimeSpan = waitTimeSpan;
            // The predicate is true only for TimeoutException; any other exception type does not
            // satisfy it.
            _retryPolicy = new RetryPolicy(exc => exc is TimeoutException, _maxRetries);
            _defaultHardwareKeyProvider = new DefaultHardwareKeyProvider();
            // _defaultHardwareKeyProvider has to be assigned before these builder calls, because
            // both builders receive it.
            _deviceManagementClientFactory = dmClientFactoryBuilder(_defaultHardwareKeyProvider);
            _firmwareClientFactory = firmwareClientFactoryBuilder(_defaultHardwareKeyProvider);
        }


        public async Task MultistageUpgradeAsync(AmcEndpoint amcEndpoint,
                                                 Stream firmware,
                                                 CancellationToken cancellationToken = default(CancellationToken))
        {
            if (amcEndpoint == null) { throw new ArgumentNullException(nameof(amcEndpoint)); }
            if (firmware == null) { throw new ArgumentNullException(nameof(firmware)); }

            // Version reads and the cold start use this resolved endpoint, while the upgrade
            // service receives the original AmcEndpoint.
            var ipEndpoint = await _nameResolver.ResolveAsync(amcEndpoint.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            AmcFirmwareVersion amcFirmwareVersion = await GetCurrentFirmwareVersionAsync(ipEndpoint, cancellationToken).ConfigureAwait(false);

            // A missing bootloader version triggers a cold start, after which the version is read
            // again through a new session.
            if (amcFirmwareVersion.BootloaderVersion is null)
            {
                _logger.LogAmcInformation(amcEndpoint, "Running cold start command");
                await RunColdStartAsync(ipEndpoint, cancellationToken).ConfigureAwait(false);

                amcFirmwareVersion = await GetCurrentFirmwareVersionAsync(ipEndpoint, cancellationToken).ConfigureAwait(false);
                // If the second read still has no bootloader version, the method throws before any
                // image is flashed.
                if (amcFirmwareVersion.BootloaderVersion is null)
                {
                    throw new InvalidOperationException("Failed to run cold start command");
                }
                _logger.LogAmcInformation(amcEndpoint, "Cold start command executed successfully");
            }

            // The wrapper is used only to read the image's metadata version; the final upgrade
            // below receives the caller's raw stream, not this wrapper.
            var newFirmware = new Ixdalin.Net.Amc.Communications.FirmwareManagement.Firmware(firmware);
            // A new upgrade service is created on each call and reused for both stages.
            IDeviceUpgradeFirmwareService firmwareService = _firmwareServiceFactory(_defaultHardwareKeyProvider, _retryPolicy);

            int amcBootloaderMajorVersion = amcFirmwareVersion.BootloaderVersion.MajorVersion;
            // Example: with bootloader major 45 and image major 52, the intermediate stage runs.
            // With bootloader 49, image 49, or bootloader 45 with image 49, it is skipped, because
            // both comparisons are strict.
            if (amcBootloaderMajorVersion < _bootloaderMajorVersion && newFirmware.Metadata.FirmwareVersion.MajorVersion > _bootloaderMajorVersion)
            {
                _logger.LogAmcInformation(amcEndpoint, "Starting intermediate bootloader upgrade");
                // The bootloader stream is disposed as soon as its upgrade completes, before the
                // main firmware upgrade starts.
                using (Stream bootloaderStream = _bootloaderProvider.GetBootloaderStream())
                {
                    await firmwareService.UpgradeAsync(amcEndpoint, bootloaderStream, cancellationToken).ConfigureAwait(false);
                    _logger.LogAmcInformation(amcEndpoint, "Intermediate bootloader upgrade completed");
                }
            }
            else
            {
                _logger.LogAmcInformation(amcEndpoint, "Skipped intermediate bootloader upgrade as AMC bootloader version is {0}", amcBootloaderMajorVersion);
            }

            // Runs after either branch, so the supplied firmware is always the final stage.
            await firmwareService.UpgradeAsync(amcEndpoint, firmware, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens a device-management session, issues the cold start and then waits inside the using
        /// block, so the session is disposed only after the delay. If the token is cancelled during
        /// the delay, a cancellation exception is thrown.
        /// </summary>
        private async Task RunColdStartAsync(EndPoint endpoint, CancellationToken cancellationToken)
        {
            using (IClientSession<IDeviceManagementClient> session = await _deviceManagementClientFactory.CreateClientSessionAsync(endpoint, cancellationToken)
                                                                                                         .ConfigureAwait(false))
            {
                await session.Client.RunColdStartAsync(cancellationToken).ConfigureAwait(false);
                await Task.Delay(_waitTimeSpan, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each call opens and disposes its own firmware-client session, so the read after a cold
        /// start uses a fresh session.
        /// </summary>
        private async Task<AmcFirmwareVersion> GetCurrentFirmwareVersionAsync(EndPoint endpoint, CancellationToken cancellationToken)
        {
            using (IClientSession<IFirmwareClient> session = await _firmwareClientFactory.CreateClientSessionAsync(endpoint, cancellationToken).ConfigureAwait(false))
            {
                return await session.Client.GetCurrentFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
