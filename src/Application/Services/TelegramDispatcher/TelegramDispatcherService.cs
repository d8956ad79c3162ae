/*
 * Connects one AMC device to the gateway's telegram pipeline over a transparent access client, and
 * supplies communication keys read from an AmcConfiguration. PassThroughTelegramDispatcherService
 * must first run InitializeAsync, which stores the AMC id, opens the client session and looks up
 * the pipeline. Only after that can ConnectAsync subscribe to incoming packets or SendAsync write
 * outgoing ones. Packets from the device become Telegram objects marked Direction.Amc and are
 * handed to the pipeline. Telegrams passed to SendAsync go to the device as raw payload bytes.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
    /// <summary>
    /// Reads the current and previous communication keys from the configuration given at
    /// construction and never changes them.
    /// </summary>
    internal sealed class DeviceCommunicationKeyProvider : IDeviceCommunicationKeyProvider
    {
        private readonly AmcConfiguration _configuration;

        public DeviceCommunicationKeyProvider(AmcConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// Fails on every call after the null check. The NotSupportedException is thrown at the
        /// call itself, not returned in a faulted task.
        /// </summary>
        public Task<(byte[]? Key, bool ProvisioningKey)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));

            throw new NotSupportedException("No provisioning keys are supported");
        }

        /// <summary>
        /// A key slot is filled only when its credential has type CustomKey. A missing credential
        /// or any other type leaves that slot null, so both can be null. For example, a current
        /// CustomKey with a previous key of another type gives (current bytes, null).
        /// </summary>
        public Task<(byte[]? Current, byte[]? Previous)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));

            byte[]? current = null;
            byte[]? previous = null;

            var currentKey = _configuration.CurrentCommunicationKey;
            if (currentKey != null && IsCustomKey(currentKey) == true)
                current = currentKey.Key;

            var previousKey = _configuration.PreviousCommunicationKey;
            if (previousKey != null && IsCustomKey(previousKey) == true)
                previous = previousKey.Key;

            return Task.FromResult((current, previous));
        }

        private static bool IsCustomKey(Credential key) => key.CredentialType == CredentialType.CustomKey;
    }

    internal sealed class PassThroughTelegramDispatcherService : ITelegramDispatcherService, ITelegramSender, IDisposable
    {
        private readonly ITransparentClassicAccessClientFactory _transparentClientFactory;
        private readonly IAmcResolver _resolver;
        private readonly INameResolverService _nameResolver;
        private readonly ILogger<PassThroughTelegramDispatcherService> _logger;

        private IClientSession<ITransparentAccessClient>? _clientSession;
        private ITelegramPipeline? _pipeline;
        private string? _amcId;

        public PassThroughTelegramDispatcherService(ITransparentClassicAccessClientFactory transparentClientFactory, IAmcResolver
    resolver, INameResolverService nameResolver, ILogger<PassThroughTelegramDispatcherService> logger)
        {
            _transparentClientFactory = transparentClientFactory ?? throw new ArgumentNullException(nameof(transparentClientFactory));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task InitializeAsync(AmcEndpoint endpoint, AmcConfiguration config)
        {
            if (endpoint == null)
                throw new ArgumentNullException(nameof(endpoint));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // The id is used to tag received telegrams and to check in SendAsync that a telegram
            // belongs to this connection.
            _amcId = endpoint.Id; // Store the AMC ID
            // The DNS endpoint is resolved first, because the factory opens the session on the
            // resolved endpoint.
            var resolvedEndpoint = await _nameResolver.ResolveAsync(endpoint.DnsEndPoint).ConfigureAwait(false);
            _clientSession = await _transparentClientFactory.CreateClientSessionAsync(resolvedEndpoint, CancellationToken.None).ConfigureAwait(false);
            _pipeline = await _resolver.TryGetPipelineAsync(endpoint.Id, Direction.Amc).ConfigureAwait(false);
            // This is thrown after the session is already stored in _clientSession, so Dispose
            // still releases it.
            if (_pipeline == null)
                throw new ArgumentException("The requested AMC (" + endpoint.Id + ") is not known", nameof(endpoint));
        }

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (_clientSession == null)
                throw new InvalidOperationException("Dispatcher not initialized yet!");

            // The subscription is bound to the token and ends when the token is cancelled. The
            // returned task is already complete.
            _clientSession.Client.WhenPacketReceived.Subscribe(OnTelegramReceived, cancellationToken);
            return Task.CompletedTask;
        }

        public Task SendAsync(Telegram telegram)
        {
            if (telegram == null)
                throw new ArgumentNullException(nameof(telegram));

            if (_clientSession == null)
                throw new InvalidOperationException("Dispatcher not initialized yet!");

            // A telegram for any other AMC id is refused instead of being sent on this session.
            if (_amcId != telegram.AmcId)
                throw new ArgumentException("Tried to send an AMC telegram using the wrong connection");

            // The immutable payload is copied into a new array for the client, and the send
            // ignores cancellation.
            return _clientSession.Client.SendAsync(telegram.Payload.ToArray(), CancellationToken.None);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_clientSession != null)
            {
                _clientSession.Dispose();
                // Clearing the field makes a second Dispose do nothing. Afterwards, ConnectAsync
                // and SendAsync throw InvalidOperationException.
                _clientSession = null;
            }
        }

        private void OnTelegramReceived(byte[] packet)
        {
            // Null and empty packets are ignored, so no empty telegram reaches the pipeline.
            if (packet == null || packet?.Length == 0)
                return;

            var tele = new Telegram(_amcId, packet!.ToImmutableArray(), Direction.Amc);
            // Not awaited; the pipeline only queues the telegram, and a full queue throws here. The
            // telegram is then dropped, so the failure stays out of the device library's receiving.
            try
            {
                _pipeline.ProcessAsync(tele);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process the telegram received from AMC: '{0}' (Packet id: {1})", _amcId, tele.Id);
            }
        }
    }
}
