/*
 * Uploads one firmware image to an AMC. The stream is wrapped as a firmware object, and the device
 * name is resolved to an IP endpoint once. On each attempt the retry policy makes, a fresh
 * firmware client session is opened on that endpoint and the image is uploaded, with progress
 * reported to one notifier. The client factory is built in the constructor from the key provider,
 * so every upload through this instance uses that key provider.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Application.Services.Notifier;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
    /// <summary>
    /// Uploads one image to a device through a firmware client opened with the given key provider;
    /// the retry policy decides which failures are tried again.
    /// </summary>
    internal sealed class DeviceUpgradeFirmwareService : IDeviceUpgradeFirmwareService
    {
        private readonly ILogger<DeviceUpgradeFirmwareService> _logger;
        private readonly INameResolverService _nameResolver;
        private readonly RetryPolicy _retryPolicy;
        private readonly IFirmwareClientFactory _firmwareClientFactory;
        private readonly Func<AmcEndpoint, IProgressNotifier> _progressNotifierFactory;

        public DeviceUpgradeFirmwareService(ILogger<DeviceUpgradeFirmwareService> logger,
                                            INameResolverService nameResolver,
                                            IDeviceCommunicationKeyProvider keyProvider,
                                            RetryPolicy retryPolicy,
                                            Func<IDeviceCommunicationKeyProvider, IFirmwareClientFactory> firmwareClientFactoryBuilder,
                                            Func<AmcEndpoint, IProgressNotifier> progressNotifierFactory)
        {
            // The key provider and the factory builder are only used below to build the client
            // factory, so they are checked here rather than stored.
            if (keyProvider == null) { throw new ArgumentNullException(nameof(keyProvider)); }
            if (firmwareClientFactoryBuilder == null) { throw new ArgumentNullException(nameof(firmwareClientFactoryBuilder)); }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
            _progressNotifierFactory = progressNotifierFactory ?? throw new ArgumentNullException(nameof(progressNotifierFactory));
            _firmwareClientFactory = firmwareClientFactoryBuilder(keyProvider);
        }

        public async Task UpgradeAsync(AmcEndpoint amcEndpoint, Stream firmware, CancellationToken cancellationToken = default)
        {
            if (amcEndpoint == null) { throw new ArgumentNullException(nameof(amcEndpoint)); }
            if (firmware == null) { throw new ArgumentNullException(nameof(firmware)); }

            var image = new Ixdalin.Net.Amc.Communications.FirmwareManagement.Firmware(firmware);
            // One notifier serves the whole upgrade, so progress from a retried attempt goes to
            // the same receiver as the first attempt.
            var progress = _progressNotifierFactory(amcEndpoint);
            // Resolved outside the retry, so every attempt connects to the same address and a
            // failed lookup is not retried.
            var ipEndpoint = await _nameResolver.ResolveAsync(amcEndpoint.DnsEndPoint, cancellationToken).ConfigureAwait(false);

            _logger.LogAmcInformation(amcEndpoint, "Uploading image with version {0}", image.Metadata.FirmwareVersion.MajorVersion);
            await _retryPolicy.ExecuteAsync(async () =>
            {
                // The using disposes the session after each attempt, also when the upload throws,
                // so a retry starts on a new connection.
                using (IClientSession<IFirmwareClient> session = await _firmwareClientFactory.CreateClientSessionAsync(ipEndpoint, cancellationToken).ConfigureAwait(false))
                {
                    await session.Client.UploadFirmwareAsync(image, progress, cancellationToken).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
            // Reached only when the retry policy completes without throwing; otherwise its
            // exception passes to the caller.
            _logger.LogAmcInformation(amcEndpoint, "Image uploaded");
        }
    }
}
