/*
 * Sends a new master key to one device over a key-management client session. The device's DNS
 * endpoint is first resolved to an IP endpoint. A session is then opened through a factory built
 * from the injected AMC logger and key provider, and the key is changed within that session.
 * Failures while changing the key are logged against the device and rethrown, and the session is
 * disposed either way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.KeyManagement;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.Credentials
{
    internal sealed class EnrollCustomKeyService : IEnrollCustomKeyService
    {
        private readonly ILogger<EnrollCustomKeyService> _logger;
        private readonly INameResolverService _nameResolver;
        private readonly IDeviceCommunicationKeyProvider _keyProvider;
        private readonly IAmcLogger _amcLogger;

        public EnrollCustomKeyService(ILogger<EnrollCustomKeyService> logger, 
                                      INameResolverService nameResolver, 
                                      IDeviceCommunicationKeyProvider keyProvider,
                                      IAmcLogger amcLogger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        }

        /// <summary>
        /// Only null arguments are rejected; masterKey is passed to ChangeCredentialAsync as given,
        /// so its length is not checked here.
        /// </summary>
        public async Task EnrollCustomKeyAsync(AmcEndpoint device, byte[] masterKey, CancellationToken cancellationToken)
        {
            if (device == null) { throw new ArgumentNullException(nameof(device)); }
            if (masterKey == null) { throw new ArgumentNullException(nameof(masterKey)); }

            // A new factory is built on each call from the injected AMC logger and key provider.
            var factory = new KeyManagementClientFactory(_amcLogger, _keyProvider);

            _logger.LogAmcInformation(device, "Enrolling custom key");

            // Failures during resolution or session creation happen outside the catch below, so
            // they propagate without the device-specific error log.
            var ipEndpoint = await _nameResolver.ResolveAsync(device.DnsEndPoint, cancellationToken).ConfigureAwait(false);

            using (IClientSession<IKeyManagementClient> session = 
                                                await factory.CreateClientSessionAsync(ipEndpoint, cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await session.Client.ChangeCredentialAsync(masterKey, cancellationToken).ConfigureAwait(false);
                    _logger.LogAmcInformation(device, "Key changed");
                }
                catch (Exception exc)
                {
                    _logger.LogAmcError(device, exc, "Failed to enroll credential");
                    // A bare throw keeps the original stack trace after logging, and the using
                    // block still disposes the session on the way out.
                    throw;
                }
            }
        }
    }
}
