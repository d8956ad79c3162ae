/*
 * Exchanges telegrams with one local client over a named pipe called TeleExchange. RunAsync keeps
 * recreating the pipe, waiting for a client and reading lines until it disconnects. It stores the
 * current pipe in _pipe, which SendTelegramAsync and WaitForConnectionAsync also read. Each
 * received line is parsed into a telegram marked Direction.Lac and routed by AMC id and direction
 * to a pipeline from the AMC manager. That pipeline is awaited before the next line is read.
 * Outgoing telegrams are turned into lines by the telegram builder and written to the same pipe.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.MessageBuilder;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;
using Ixdalin.AmcGateway.NamedPipes;
using Ixdalin.Net.Amc.Communications;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Controllers
{
    /// <inheritdoc />
    internal sealed class TelegramController : ITelegramController, INamedPipeController
    {
        #region Fields

        private readonly ILogger<TelegramController> _logger;
        private readonly INamedPipeFactory _namedPipeFactory;
        private readonly IAmcManagingService _amcManager;
        private readonly ITelegramBuilder _builder;
        /// <summary>
        /// RunAsync replaces this pipe for each connection, and the send and wait methods read it.
        /// It is null until the first pipe is created.
        /// </summary>
        private INamedPipe? _pipe;

        #endregion

        #region Controller implementation

        /// <summary>
        /// Initializes the <see cref="TelegramController"/> class.
        /// </summary>
        /// <param name="logger">The (injected) logger object</param>
        /// <param name="namedPipeFactory">The (injected) named pipe factory</param>
        /// <param name="builder">The (injected) telegram builder object</param>
        /// <param name="amcManager">The (injected) amc manager</param>
        public TelegramController(ILogger<TelegramController> logger, INamedPipeFactory namedPipeFactory, ITelegramBuilder builder, IAmcManagingService amcManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _namedPipeFactory = namedPipeFactory ?? throw new ArgumentNullException(nameof(namedPipeFactory));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _amcManager = amcManager ?? throw new ArgumentNullException(nameof(amcManager));
        }

        /// <inheritdoc />
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // The pipe is disposed in finally even when waiting or reading throws; such an
            // exception then ends RunAsync. Otherwise a new pipe is created on the next pass.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    _pipe = _namedPipeFactory.CreateNamedPipeStream("TeleExchange", PipeDirection.InOut, 1);
                    await _pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    await ReceiveMessageAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (_pipe != null)
                    {
                        await _pipe.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <inheritdoc />
        public async Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            // Also waits while RunAsync has not created a pipe yet.
            while (_pipe?.IsConnected != true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Polls every 100 ms. Cancellation ends the wait with an
                // OperationCanceledException, raised either by the check or by the delay.
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public Task SendTelegramAsync(Telegram tele, CancellationToken cancellationToken)
        {
            if (tele == null)
                throw new ArgumentNullException(nameof(tele));

            // No pipe yet (RunAsync has not created one) counts as no client.
            if (_pipe?.IsConnected != true)
                throw new InvalidOperationException("No client is connected");

            _logger.LogDebug("Sending packet for AMC: '{0}' to pipe: '{1}' (Packet id: {2})", tele.AmcId, tele, tele.Id);
            // The builder turns the telegram into a single line, and the write does not take the
            // cancellation token.
            return _pipe.WriteLineAsync(_builder.Build(tele));
        }

        /// <summary>
        /// Lines are handled one after another. Because the pipeline call is awaited, a slow
        /// pipeline holds back the next read.
        /// </summary>
        private async Task ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            while (_pipe.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                var data = await _pipe.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                switch (data)
                {
                    case not null:
                        Telegram tele;
                        try
                        {
                            // A null parse result or a parse error skips the line. The continue
                            // statements go on to the next read of the outer loop.
                            tele = _builder.Parse(data, Direction.Lac);
                            if (tele == null)
                                continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to parse the data received from LAC process: '{0}'", data);
                            continue;
                        }

                        _logger.LogDebug("Received packet for AMC: '{0}' from pipe: '{1}' (Packet id: {2})", tele.AmcId, tele, tele.Id);

                        // The pipeline is looked up for each telegram by its AMC id and direction.
                        // When none is found, the telegram is dropped without a log entry.
                        var pipeline = await _amcManager.TryGetPipelineAsync(tele.AmcId, tele.Direction).ConfigureAwait(false);
                        switch (pipeline)
                        {
                            case not null:
                                try
                                {
                                    await pipeline.ProcessAsync(tele).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    // A rejected telegram (e.g. a full queue) is dropped; the client
                                    // stays connected.
                                    _logger.LogWarning(ex, "Failed to process the telegram received from LAC process (Packet id: {0})", tele.Id);
                                }
                                break;
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
