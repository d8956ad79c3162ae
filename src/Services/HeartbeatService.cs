/*
 * Logs how many AMCs the managing service reports, first after a five-second delay and then every
 * five minutes, until the host stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Services
{
    /// <summary>
    /// Service to log heartbeat to log file. Currently we log the number of active AMCs
    /// </summary>
    internal sealed class HeartbeatService : BackgroundService
    {
        private static readonly TimeSpan _heartbeatInterval = TimeSpan.FromMinutes(5d);
        private readonly ILogger<HeartbeatService> _logger;
        private readonly IAmcManagingService _amcManagingService;

        public HeartbeatService(
            ILogger<HeartbeatService> logger,
            IAmcManagingService amcManagingService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _amcManagingService = amcManagingService ?? throw new ArgumentNullException(nameof(amcManagingService));
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The delays take the token, so stopping the host ends a wait by throwing, which
            // leaves the method.
            await Task.Delay(TimeSpan.FromSeconds(5d), cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    await LogStatusAsync();
                }

                // If a query throws, the exception leaves ExecuteAsync and no further heartbeats
                // are logged.
                await Task.Delay(_heartbeatInterval, cancellationToken);
            }
        }

        private async Task LogStatusAsync()
        {
            // Each heartbeat queries the managing service anew, and only the Count of the result
            // is logged.
            var amcEndpoints = await _amcManagingService.QueryAsync();

            _logger.LogInformation("Heartbeat - # configured AMCs: {Amount}", amcEndpoints.Count);
        }
    }
}
