/*
 * Finds which key an AMC accepts by opening a key management session and disposing it at once,
 * since only whether the handshake succeeds matters. The device name is resolved once, and both
 * attempts use that endpoint. The first attempt uses the default hardware provider. The second
 * runs only when a master key is given, with a provider the factory builds from that key as a
 * custom-key credential. The result is ProvisionKey, SpecificCustomKey or CustomKey; CustomKey
 * means a custom key that was not checked or did not match the master key.
 */
using System;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.KeyManagement;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.KeyVerification
{
    /// <summary>
    /// Tells which key a device uses by opening key management sessions: first with the built-in
    /// provisioning key, then, for a device that holds a custom key, with the given master key.
    /// </summary>
    internal sealed class KeyVerificationService : IKeyVerificationService
    {
        private readonly ILogger<KeyVerificationService> _logger;
        private readonly INameResolverService _nameResolver;
        private readonly IAmcLogger _amcLogger;
        private readonly Func<AmcConfiguration, IDeviceCommunicationKeyProvider> _keyProviderFactory;

        public KeyVerificationService(ILogger<KeyVerificationService> logger,
                                      INameResolverService nameResolver,
                                      IAmcLogger amcLogger,
                                      Func<AmcConfiguration, IDeviceCommunicationKeyProvider> keyProviderFactory)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
            _keyProviderFactory = keyProviderFactory ?? throw new ArgumentNullException(nameof(keyProviderFactory));
        }

        public async Task<UsedDeviceKey> VerifyUsedKeyAsync(AmcEndpoint device, byte[]? masterKey = null, CancellationToken cancellationToken = default)
        {
            if (device == null) { throw new ArgumentNullException(nameof(device)); }

            var ipEndpoint = await _nameResolver.ResolveAsync(device.DnsEndPoint, cancellationToken).ConfigureAwait(false);

            // Only NotSupportedException counts as the sign of a custom key; any other failure of
            // this first session, such as an authentication or network error, leaves the method.
            try
            {
                // The default hardware key provider refuses custom keys, so this session opens
                // only on a device that still uses its provisioning key.
                await OpenSessionAsync(new DefaultHardwareKeyProvider(), ipEndpoint, cancellationToken).ConfigureAwait(false);
                _logger.LogAmcDebug(device, "AMC uses its provisioning key");
                return UsedDeviceKey.ProvisionKey;
            }
            catch (NotSupportedException)
            {
                // the device asked for its custom key
            }

            // Without a master key the custom key cannot be checked, so the answer stays
            // CustomKey; an empty array is not null and is still tried.
            if (masterKey == null)
            {
                return UsedDeviceKey.CustomKey;
            }

            // Here an AuthenticationException means the device refused the master key and gives
            // CustomKey; other exceptions still propagate.
            try
            {
                var keyProvider = _keyProviderFactory(new AmcConfiguration(new Credential(CredentialType.CustomKey, masterKey)));
                await OpenSessionAsync(keyProvider, ipEndpoint, cancellationToken).ConfigureAwait(false);
                _logger.LogAmcDebug(device, "AMC uses the given master key");
                return UsedDeviceKey.SpecificCustomKey;
            }
            catch (AuthenticationException)
            {
                return UsedDeviceKey.CustomKey;
            }
        }

        private async Task OpenSessionAsync(IDeviceCommunicationKeyProvider keyProvider, System.Net.EndPoint endpoint, CancellationToken cancellationToken)
        {
            // A new factory per attempt, bound to the key provider being tested.
            var factory = new KeyManagementClientFactory(_amcLogger, keyProvider);
            using (await factory.CreateClientSessionAsync(endpoint, cancellationToken).ConfigureAwait(false))
            {
            }
        }
    }
}
