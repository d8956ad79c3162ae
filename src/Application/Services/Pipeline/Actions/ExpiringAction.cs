/*
 * Pipeline action for both directions that drops a telegram once its age has reached the
 * configured expire timeout. It logs a warning and sets the context's abort flag, so the actions
 * after it are not run for that telegram.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Configuration;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Microsoft.Extensions.Options;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline.Actions
{
    internal sealed class ExpiringAction : IReceivingTelegramPipelineAction, ISendingTelegramPipelineAction
    {
        private readonly IOptions<AmcGatewayOptions> _options;
        private readonly IAmcLogger _logger;

        public ExpiringAction(IAmcLogger logger, IOptions<AmcGatewayOptions> options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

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

            if (IsExpired(tele))
            {
                _logger.LogWarning(context, tele.Direction, "Dropping expired telegram: {0}", tele.Id);
                // The telegram itself is not removed here; the pipeline stops its action loop when
                // it sees DoAbort.
                context.DoAbort = true;
            }

            return Task.CompletedTask;
        }

        private bool IsExpired(Telegram tele)
        {
            // TelegramExpireTimeout is read as seconds at every check. With a timeout of 30 and a
            // telegram stamped at T, the telegram expires at exactly T+30 s, because the
            // comparison is >=.
            TimeSpan expireTime = TimeSpan.FromSeconds(_options.Value.TelegramExpireTimeout);
            return MonotonicTimeStamp.Now() >= tele.TimeStamp.Add(expireTime);
        }
    }
}
