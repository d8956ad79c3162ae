/*
 * Connects one AMC endpoint over a secure transparent-access client session and moves telegrams
 * both ways. InitializeAsync looks up the AMC's outgoing pipeline, builds a key provider and
 * client factory from the configuration, resolves the endpoint to an IP and opens the session.
 * ConnectAsync then subscribes to received packets, and SendAsync converts telegram payloads to
 * mux packets. The SDEB header taken from the first sent telegram is kept and used to rebuild SDEB
 * payloads from received packets, which are queued on the pipeline as Outgoing telegrams.
 * InitializeAsync must finish before ConnectAsync or SendAsync.
 */
using Ixdalin.Net.Amc.Communications;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.MessageBuilder;
using Ixdalin.AmcGateway.Application.Services.NameResolver;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
    internal class SecureTelegramDispatcherService : ITelegramDispatcherService
    {
        private readonly Func<IDeviceCommunicationKeyProvider, ITransparentSecureAccessClientFactory> _clientFactory;
        private readonly Func<AmcConfiguration, IDeviceCommunicationKeyProvider> _keyProviderFactory;
        private readonly IAmcResolver _resolver;
        private readonly INameResolverService _nameResolver;
        private readonly IPacketBuilder _builder;
        private readonly ILogger<SecureTelegramDispatcherService> _logger;

        /// <summary>
        /// Null until InitializeAsync completes and again after Dispose; ConnectAsync and SendAsync
        /// throw InvalidOperationException while it is null.
        /// </summary>
        private IClientSession<ITransparentAccessClient>? _clientSession;
        private ITelegramPipeline? _pipeline;
        /// <summary>
        /// Captured from the payload of the first telegram sent and then kept; it stays null until
        /// the first SendAsync.
        /// </summary>
        private SdebHeader? _header;
        private string _amcId;

        public SecureTelegramDispatcherService(Func<IDeviceCommunicationKeyProvider, ITransparentSecureAccessClientFactory> clientFactory, Func<AmcConfiguration, IDeviceCommunicationKeyProvider> keyProviderFactory, IAmcResolver resolver, INameResolverService nameResolver, IPacketBuilder builder, ILogger<SecureTelegramDispatcherService> logger)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _keyProviderFactory = keyProviderFactory ?? throw new ArgumentNullException(nameof(keyProviderFactory));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _nameResolver = nameResolver ?? throw new ArgumentNullException(nameof(nameResolver));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task InitializeAsync(AmcEndpoint endpoint, AmcConfiguration config)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            _amcId = endpoint.Id;
            // An unknown AMC id fails here, before any key provider, name resolution or session is
            // created.
            _pipeline = await _resolver.TryGetPipelineAsync(endpoint.Id, Direction.Outgoing).ConfigureAwait(false);
            if (_pipeline == null)
            {
                throw new ArgumentException($"The requested AMC ({endpoint.Id}) is not known", nameof(endpoint));
            }

            // The key provider depends on the configuration and the client factory depends on the
            // key provider, so they are built in this order on each initialization.
            IDeviceCommunicationKeyProvider keyProvider = _keyProviderFactory(config);
            ITransparentSecureAccessClientFactory clientFactory = _clientFactory(keyProvider);

            // If resolution or session creation throws, the session stays unset and the dispatcher
            // remains unusable, although the id and pipeline are already stored.
            IPEndPoint ipEndpoint = await _nameResolver.ResolveAsync(endpoint.DnsEndPoint).ConfigureAwait(false);
            _clientSession = await clientFactory.CreateClientSessionAsync(ipEndpoint).ConfigureAwait(false);
        }

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (_clientSession == null)
            {
                throw new InvalidOperationException("Dispatcher not initialized yet!");
            }

            _clientSession.Client.WhenPacketReceived.Subscribe(OnTelegramReceived, cancellationToken);
            return Task.CompletedTask;
        }

        public Task SendAsync(Telegram telegram)
        {
            if (telegram == null)
            {
                throw new ArgumentNullException(nameof(telegram));
            }

            if (_clientSession == null)
            {
                throw new InvalidOperationException("Dispatcher not initialized yet!");
            }

            // A telegram for an AMC other than the initialized endpoint is rejected rather than
            // sent over this session.
            if (_amcId != telegram.AmcId)
            {
                throw new ArgumentException("Tried to send an AMC telegram using the wrong connection");
            }

            if (_header == null)
            {
                _header = _builder.GetSdebHeader(telegram.Payload);
            }
            var muxPayload = _builder.ToMuxPacketPayload(telegram.Payload);

            // Sending uses CancellationToken.None, so the caller cannot cancel the send.
            return _clientSession.Client.SendAsync(muxPayload, CancellationToken.None);
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose a no-op, and later calls fail with the
            // not-initialized exception.
            if (_clientSession != null)
            {
                _clientSession.Dispose();
                _clientSession = null;
            }
        }

        private void OnTelegramReceived(byte[] packet)
        {
            if (packet == null || packet?.Length == 0)
            {
                // Empty packet, discard
                return;
            }

            var muxPayload = packet.ToImmutableArray();

            // Uses the header captured by SendAsync; before any telegram has been sent, null is
            // passed.
            var virtualPacket = _builder.ToSdebPacketPayload(muxPayload, _header);

            // Marked Outgoing, the direction the receiving pipeline requires.
            var tele = new Telegram(_amcId, virtualPacket.ToImmutableArray(), Direction.Outgoing);

            // The returned task is not awaited; the pipeline only queues the telegram, and a full
            // queue throws here. The telegram is then dropped, so the failure stays out of the
            // device library's receiving.
            try
            {
                _pipeline!.ProcessAsync(tele);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process the telegram received from AMC: '{0}' (Packet id: {1})", _amcId, tele.Id);
            }
        }
    }
}
