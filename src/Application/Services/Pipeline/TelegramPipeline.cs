/*
 * Base for the telegram pipelines. ProcessAsync only enqueues, and a background loop started by
 * InitializeAsync dequeues telegrams one at a time, waits for a consumer, and runs the registered
 * actions in order against a shared processing context until one sets the abort flag.
 * InitializeAsync must be called first, and ProcessAsync throws until it has. Dispose cancels the
 * loop. A single loop processes telegrams serially, which is what lets all telegrams share one
 * context and its DoAbort flag.
 */
using Ixdalin.AmcGateway.Models;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Extensions;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
    internal abstract class TelegramPipeline : ITelegramPipeline
    {
        /// <summary>
        /// Upper bound on queued telegrams; enqueueing when 1000 telegrams are already waiting
        /// throws instead of growing the queue.
        /// </summary>
        private const int _maxQueueSize = 1000;
        private readonly ILogger<TelegramPipeline> _logger;
        private readonly IAmcLogger _amcLogger;
        private readonly IEnumerable<ITelegramPipelineAction> _actions;
        private readonly AsyncQueue<Telegram> _queue;
        private readonly CancellationTokenSource _cts;
        private TelegramProcessingContext? _context;

        protected TelegramPipeline(ILogger<TelegramPipeline> logger, IAmcLogger amcLogger, IEnumerable<ITelegramPipelineAction> actions)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
            _actions = actions ?? throw new ArgumentNullException(nameof(actions));

            _queue = new AsyncQueue<Telegram>();
            _cts = new CancellationTokenSource();
            // A pipeline needs at least one action; an empty sequence fails construction with
            // ArgumentException.
            if (!_actions.Any())
            {
                throw new ArgumentException("No pipeline actions are registered!", nameof(actions));
            }
        }

        public Task InitializeAsync(TelegramProcessingContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // The loop is started without awaiting. The continuation runs only if the loop faults,
            // and a loop ended by cancellation finishes as canceled, so it is not logged.
            _ = StartQueueProcessingAsync(_cts.Token).ContinueWith(
                t => _logger.LogError(t.Exception, "Queue processing background task has stopped"),
                _cts.Token,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Current);

            return Task.CompletedTask;
        }

        public virtual Task ProcessAsync(Telegram tele)
        {
            if (tele == null)
            {
                throw new ArgumentNullException(nameof(tele));
            }

            if (_context == null)
            {
                throw new InvalidOperationException("Pipeline was not initialized");
            }

            // Returns as soon as the telegram is queued, so action results and errors never reach
            // this caller. For example, with 999 waiting the telegram is queued, and with 1000 it
            // throws.
            if (_queue.Count < _maxQueueSize)
            {
                _queue.Enqueue(tele);
            }
            else
            {
                throw new Exception($"Max. queue size ({_maxQueueSize}) exceeded.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Canceling makes the pending DequeueAsync or consumer wait throw
        /// OperationCanceledException, which ends the loop; telegrams still queued are not
        /// processed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }

        public virtual Task WaitingForConsumerAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private async Task ProcessTelegramAsync(Telegram telegram)
        {
            try
            {
                // The flag is shared across telegrams, so it is reset before each one. Otherwise
                // an abort left by the previous telegram would skip all actions.
                _context!.DoAbort = false;

                foreach (var action in _actions)
                {
                    await action.ProcessAsync(_context!, telegram).ConfigureAwait(continueOnCapturedContext: false);
                    if (_context.DoAbort)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                _amcLogger.LogWarning(_context!, telegram.Direction, "Failed to process telegram: {0} in pipeline", telegram.Id);
            }
        }

        private async Task StartQueueProcessingAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    Telegram? tele = await _queue.DequeueAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    // Waits after taking the telegram, so one that arrives while no consumer is
                    // connected waits for the next one instead of failing.
                    await WaitingForConsumerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (tele != null)
                    {
                        await ProcessTelegramAsync(tele).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Failed to process message");
                }
            }
        }
    }
}
