/*
 * Holds the live state for one AMC: a sending and a receiving telegram pipeline, a dispatcher that
 * is rebuilt on every reconnect, and a background loop that detects when received telegrams are no
 * longer picked up. Callers construct it, call InitializeAsync once, may then call
 * ApplyConfigurationAsync, and finally Dispose it. The shared processing context reads the
 * dispatcher through a delegate, so it can reach the one created by the latest reconnect. One
 * cancellation source serves the reconnects and the stale loop and is cancelled on disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Application.Services.TelegramDispatcher;
using Ixdalin.AmcGateway.Configuration;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.VisualStudio.Threading;

namespace Ixdalin.AmcGateway.Application.Services.AmcManager
{
    internal sealed class AmcContext : IDisposable
    {
        // ##### fields

        private readonly ILogger<AmcContext> _logger;
        /// <summary>
        /// Called when the stale loop gives up on the session; the managing service uses it to
        /// remove this context.
        /// </summary>
        private readonly Action _staleCallback;

        private readonly CancellationTokenSource _cts;

        private readonly ITelegramDispatcherFactory _dispatcherFactory;
        private readonly TelegramProcessingContext _context;
        private readonly IOptions<AmcGatewayOptions> _options;
        private readonly RetryPolicy _retryPolicy;

        private readonly ITelegramPipelineFactory _pipelineFactory;
        private ITelegramDispatcherService _dispatcher;
        private ITelegramPipeline _sendingPipeline;
        private ITelegramPipeline _receivingPipeline;
        private Task _staleDetectionTask;

        // ctor

        public AmcContext(ILogger<AmcContext> logger,
            ITelegramPipelineFactory pipelineFactory,
            ITelegramDispatcherFactory dispatcherFactory,
            AmcEndpoint endpoint,
            AmcConfiguration config,
            IOptions<AmcGatewayOptions> options,
            Action staleCallback)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (config == null) throw new ArgumentNullException(nameof(config));

            _dispatcherFactory = dispatcherFactory ?? throw new ArgumentNullException(nameof(dispatcherFactory));

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _pipelineFactory = pipelineFactory ?? throw new ArgumentNullException(nameof(pipelineFactory));
            _options = options ?? throw new ArgumentNullException(nameof(options));

            _staleCallback = staleCallback ?? throw new ArgumentNullException(nameof(staleCallback));

            // Passing a delegate rather than the dispatcher itself lets the context reach whatever
            // _dispatcher holds when it calls it, including one created by a later reconnect.
            _context = new TelegramProcessingContext(endpoint, config, () => _dispatcher);
            _cts = new CancellationTokenSource();

            _retryPolicy = new RetryPolicy(e => e is TimeoutException, 2);
        }

        // ##### properties

        public bool IsInitialized => _sendingPipeline != null && _receivingPipeline != null;

        /// <inheritdoc />
        public AmcEndpoint Endpoint => _context.Endpoint;

        /// <inheritdoc />
        public ITelegramPipeline SendingTelegramPipeline => _sendingPipeline;

        /// <inheritdoc />
        public ITelegramPipeline ReceivingTelegramPipeline => _receivingPipeline;

        // ##### methods

        private bool _disposedValue;

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposedValue) return;

            _cts?.Cancel();

            _dispatcher?.Dispose();


            // Task.Dispose throws for a task that has not completed, so the stale-detection task
            // is disposed only once it has finished.
            if (_staleDetectionTask?.IsCompleted ?? false)
            {
                _staleDetectionTask?.Dispose();
            }

            _cts?.Dispose();

            _disposedValue = true;
        }

        /// <inheritdoc />
        public async Task InitializeAsync()
        {
            _logger.LogAmcInformation(_context.Endpoint, "Initializing pipelines ...");

            _sendingPipeline = _pipelineFactory.CreateSendingTelegramPipeline();
            _receivingPipeline = _pipelineFactory.CreateReceivingTelegramPipeline();

            // Both pipelines initialize concurrently against the same context; connection is
            // attempted only after both succeed, and the stale loop starts only after the
            // connection is established.
            await Task.WhenAll(
                _sendingPipeline.InitializeAsync(_context),
                _receivingPipeline.InitializeAsync(_context)).ConfigureAwait(false);

            await ReconnectAsync(_context.Endpoint, _context.Configuration, _cts.Token)
                .ConfigureAwait(false);

            // The task is stored, not awaited; Task.Yield at its start returns control here before
            // the loop runs.
            _staleDetectionTask = StaleDetectionAsync(_cts.Token);

            _logger.LogAmcInformation(_context.Endpoint, "Initialization done");
        }

        /// <inheritdoc />
        public async Task ApplyConfigurationAsync(AmcConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            if (Equals(_context.Configuration, config))
            {
                // nothing to do here
                return;
            }

            _logger.LogAmcInformation(_context.Endpoint, "Updating configuration");

            // A changed CurrentCommunicationKey rebuilds and reconnects the dispatcher with the
            // new configuration before it is applied; any other change is applied without
            // reconnecting.
            if (!Equals(config.CurrentCommunicationKey, _context.Configuration.CurrentCommunicationKey))
            {
                // the communication key was modified, I'm afraid we will have to reconnect ...
                await ReconnectAsync(_context.Endpoint, config, _cts.Token).ConfigureAwait(false);
            }

            await _context.ApplyConfigurationAsync(config).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a dispatcher whose kind follows IsSmartSecRequested, initializes it with retries
        /// on timeout and connects it; a failure in any step leaves the new dispatcher in
        /// _dispatcher.
        /// </summary>
        private async Task ReconnectAsync(AmcEndpoint endpoint, AmcConfiguration config, CancellationToken cancellationToken)
        {
            // dispose of any existing (left-over) dispatcher
            _dispatcher?.Dispose();

            // create new dispatcher
            _dispatcher = _dispatcherFactory.CreateDispatcher(config.IsSmartSecRequested);

            // retry in case of a timeout
            await _retryPolicy.ExecuteAsync(() => _dispatcher.InitializeAsync(endpoint, config)).ConfigureAwait(false);

            // establish connection
            await _dispatcher.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Each round waits up to StaleDetectionTimeout seconds for the receiving pipeline's
        /// WaitingForConsumerAsync; for example, with a value of 30, a round that sees no
        /// completion within 30 seconds calls the stale callback and ends the loop.
        /// </summary>
        private async Task StaleDetectionAsync(CancellationToken cancellationToken)
        {
            await Task.Yield().ConfigureAwait(false);

            while (!cancellationToken.IsCancellationRequested)
            {
                // start timeout
                using var timeOutCTS = new CancellationTokenSource(TimeSpan.FromSeconds(_options.Value.StaleDetectionTimeout));
                using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(timeOutCTS.Token, cancellationToken);

                try
                {
                    await ReceivingTelegramPipeline.WaitingForConsumerAsync(linkedCTS.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Disposal cancels the linked token too, but then the timeout source is not
                    // cancelled, so the loop ends without reporting the AMC as stale.
                    if (timeOutCTS.IsCancellationRequested)
                    {
                        _logger.LogAmcWarning(Endpoint,
                            "Telegrams are not picked-up within the configured time of {0} seconds. Discarding session.",
                            _options.Value.StaleDetectionTimeout);

                        _staleCallback();
                    }

                    break;
                }

                // tiny delay if we are not stale (no pending waiter), we must avoid to turn in a release-lock loop
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
