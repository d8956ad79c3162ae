/*
 * Pipeline for telegrams heading to an AMC. It adds only a direction check to the base queueing,
 * and its consumer wait stays the base no-op, so telegrams are processed as soon as they are
 * dequeued.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
    internal sealed class SendingTelegramPipeline : TelegramPipeline, ISendingTelegramPipeline
    {
        public SendingTelegramPipeline(ILogger<SendingTelegramPipeline> logger, IAmcLogger amcLogger, IEnumerable<ISendingTelegramPipelineAction> pipelineActions)
            : base(logger, amcLogger, pipelineActions)
        {
        }

        public override Task ProcessAsync(Telegram tele)
        {
            if (tele == null)
            {
                throw new ArgumentNullException(nameof(tele));
            }

            // Only Incoming telegrams are accepted; any other direction throws ArgumentException
            // before reaching the queue.
            if (tele.Direction != Direction.Incoming)
            {
                throw new ArgumentException("Wrong pipeline direction was chosen", nameof(tele));
            }

            return base.ProcessAsync(tele);
        }
    }
}
