/*
 * Answers capability questions about an AMC by resolving its DNS endpoint to an address, opening a
 * capability client session from the factory and asking one question. Both queries follow the same
 * steps, and each call opens its own session and disposes it before returning, so no connection is
 * kept between calls. The cancellation token reaches the name resolution, the session setup and
 * the query.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.Capabilities
{
    internal class DeviceCapabilitiesService : IDeviceCapabilitiesService
    {
        /// <summary>
        ///     Helper class as default option in communication client factory
        /// </summary>
        private class NoDckProvider : IDeviceCommunicationKeyProvider
        {
            /// <inheritdoc />
            public Task<(byte[], byte[])> GetCustomKeyAsync(EndPoint endpoint, CancellationToken cancellationToken)
            {
                throw new InvalidOperationException("Custom key credential required but not allowed");
            }

            /// <inheritdoc />
            public Task<(byte[] Key, bool ProvisioningKey)> GetProvisionKeyAsync(EndPoint endpoint, CancellationToken cancellationToken)
            {
                throw new InvalidOperationException("Provisioning key credential required but not allowed");
            }
        }


        private readonly ILogger<DeviceCapabilitiesService> _logger;
        private readonly INameResolverService _nameResolver;
        private readonly IDeviceCapabilityClientFactory _dcClientFactory;

        public DeviceCapabilitiesService(
            ILogger<DeviceCapabilitiesService> logger,
            INameResolverService nameResolver,
            IDeviceCapabilityClientFactory dcClientFactory)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _dcClientFactory = dcClientFactory ?? throw new ArgumentNullException(nameof(dcClientFactory));
        }


        /// <inheritdoc />
        public async Task<bool> IsSmartSecSupportedAsync(AmcEndpoint amcEndpoint, CancellationToken cancellationToken = default)
        {
            // A null endpoint throws before any network work starts.
            if (amcEndpoint == null) throw new ArgumentNullException(nameof(amcEndpoint));

            // The resolved address, not the DNS name, is what the session factory receives.
            var ep = await _nameResolver.ResolveAsync(amcEndpoint.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            // The using declaration disposes the session when the method returns or throws,
            // including after cancellation.
            using var session = await _dcClientFactory.CreateClientSessionAsync(ep, cancellationToken).ConfigureAwait(false);
            var res = await session.Client.IsSmartSecSupportedAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogAmcDebug(amcEndpoint, "SmartSec Capable: {0}", res);
            return res;
        }

        /// <inheritdoc />
        public async Task<bool> IsHscSessionActiveAsync(AmcEndpoint amcEndpoint, CancellationToken cancellationToken = default)
        {
            if (amcEndpoint == null) throw new ArgumentNullException(nameof(amcEndpoint));

            var ep = await _nameResolver.ResolveAsync(amcEndpoint.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            using var session = await _dcClientFactory.CreateClientSessionAsync(ep, cancellationToken).ConfigureAwait(false);
            // As with the SmartSEC check, the result is logged at debug level and returned
            // unchanged.
            var res = await session.Client.IsHscSessionActiveAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogAmcDebug(amcEndpoint, "HSC session active: {0}", res);
            return res;
        }

    }
}
