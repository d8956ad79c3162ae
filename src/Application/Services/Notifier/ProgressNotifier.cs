/*
 * Throttles logging of firmware download progress for one AMC endpoint. A report is logged only on
 * the first call, when the stage changes, or when the percentage has risen by at least five points
 * since the last logged report. Only logged reports are remembered, so small steps add up until
 * they reach the threshold.
 */
using System;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;
using Microsoft.Extensions.Logging;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Notifier
{
    internal class ProgressNotifier : IProgressNotifier
    {
        private const int PERCENT_STEPS = 5;
        private readonly ILogger<ProgressNotifier> _logger;
        private readonly AmcEndpoint _amcEndpoint;
        /// <summary>
        /// Stage name and percent of the last logged report; null until the first report.
        /// </summary>
        private Tuple<string, int> _lastProgress;

        public ProgressNotifier(ILogger<ProgressNotifier> logger, AmcEndpoint amcEndpoint)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _amcEndpoint = amcEndpoint ?? throw new ArgumentNullException(nameof(amcEndpoint));
            _lastProgress = null;
        }

        public void Report(FirmwareDownloadProgress progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }
            
            if (!HasChangedSignificantly(progress))
            {
                return;
            }

            var percent = GetPercent(progress);
            // A NaN progress gives -1 from GetPercent, and then only the stage is logged.
            if (percent < 0)
            {
                _logger.LogAmcDebug(_amcEndpoint, "Stage: {0}", progress.Stage);
            }
            else
            {
                _logger.LogAmcDebug(_amcEndpoint, "Stage: {0}, Progress: {1}%", progress.Stage, percent);
            }

            _lastProgress = new Tuple<string, int>(progress.Stage.ToString(), percent);
        }

        private bool HasChangedSignificantly(FirmwareDownloadProgress progress)
        {
            if (_lastProgress == null)
            {
                return true;
            }

            if (_lastProgress.Item1 != progress.Stage.ToString())
            {
                return true;
            }

            // The comparison is against the last logged value, not the last reported one: after
            // 40% is logged, 44% is skipped and 45% is logged. A falling percentage within a stage
            // is never logged. After -1, any report of 4% or more counts.
            if (_lastProgress.Item2 + PERCENT_STEPS <= GetPercent(progress))
            {
                return true;
            }

            return false;
        }

        private static int GetPercent(FirmwareDownloadProgress progress)
        {
            if (!Double.IsNaN(progress.Progress))
            {
                // Progress is a fraction, and the cast truncates, so 0.457 becomes 45.
                return (int)(progress.Progress * 100.0);
            }
            return -1;
        }
    }
}
