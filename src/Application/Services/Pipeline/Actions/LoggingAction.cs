/*
 * Pipeline action for both directions that hands each telegram to the AMC logger when logging is
 * enabled in the current AMC configuration. It never sets the abort flag, so it does not stop the
 * actions after it.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline.Actions
{
    /// <summary>
    /// Action to log certain telegrams.
    /// </summary>
    internal sealed class LoggingAction : ISendingTelegramPipelineAction, IReceivingTelegramPipelineAction
    {
        private readonly IAmcLogger _amcLogger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="amcLogger">The <see cref="IAmcLogger"/> instance where this action will log it's output</param>
        public LoggingAction(IAmcLogger amcLogger)
        {
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
        }

        /// <inheritdoc />
        public Task ProcessAsync(TelegramProcessingContext context, Telegram tele)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (tele == null)
            {
                throw new ArgumentNullException(nameof(tele));
            }

            // Checked per telegram, so a configuration swapped in through
            // TelegramProcessingContext.ApplyConfigurationAsync turns logging on or off from the
            // next telegram on.
            if (context.Configuration.EnableLogging)
            {
                _amcLogger.LogTelegram(context, tele);
            }

            return Task.CompletedTask;
        }
    }
}
