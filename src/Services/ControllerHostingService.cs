/*
 * Runs every injected pipe controller side by side for the life of the host, calling each one
 * again whenever its run ends. The constructor drops null controllers and requires at least one.
 * ExecuteAsync starts one supervision loop per controller and completes when all loops have ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Controllers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Services
{
    /// <summary>
    /// Serives to Run all Controllers
    /// </summary>
    internal sealed class ControllerHostingService : BackgroundService
    {
        private readonly ILogger<ControllerHostingService> _logger;
        private readonly List<INamedPipeController> _controllers;

        public ControllerHostingService(
            ILogger<ControllerHostingService> logger,
            IEnumerable<INamedPipeController> controllers)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Nulls are filtered out before the count check, so a list holding only nulls fails as
            // empty.
            _controllers = controllers?.Where(x => x != null).ToList() ?? throw new ArgumentNullException(nameof(controllers));

            if (_controllers.Count == 0)
            {
                throw new ArgumentException("No controller provided", nameof(controllers));
            }
        }

        /// <summary>
        /// Each controller loop is started, and the returned task ends when all of them have ended,
        /// so stopping the host waits for them; the loops run until cancellation.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.WhenAll(_controllers.Select(controller => RunAsync(controller, cancellationToken)));
        }

        private async Task RunAsync(INamedPipeController controller, CancellationToken cancellationToken)
        {
            // Yielding first makes each loop continue asynchronously, so Select hands every task
            // to WhenAll without one controller's synchronous start holding up the others.
            await Task.Yield();
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A normal return and an unexpected exception both lead to another call on the
                    // next pass until the token is cancelled. An OperationCanceledException ends
                    // the loop.
                    await controller.RunAsync(cancellationToken)
                                    .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Received unexpected exception in controller");
                }
            }
        }
    }
}
