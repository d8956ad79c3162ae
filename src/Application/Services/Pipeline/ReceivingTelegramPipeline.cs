/*
 * Pipeline for telegrams coming from an AMC toward the controller. It accepts only telegrams
 * marked Outgoing, and before each dequeued telegram is processed it waits until the controller
 * reports a connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Net.Amc.Communications;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Controllers;
using Ixdalin.AmcGateway.Models;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
    internal sealed class ReceivingTelegramPipeline : TelegramPipeline, IReceivingTelegramPipeline
    {
        private readonly ITelegramController _controller;

        public ReceivingTelegramPipeline(ILogger<ReceivingTelegramPipeline> logger, IAmcLogger amcLogger, ITelegramController controller, IEnumerable<IReceivingTelegramPipelineAction> pipelineActions)
            : base(logger, amcLogger, pipelineActions)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        public override Task ProcessAsync(Telegram tele)
        {
            if (tele == null)
            {
                throw new ArgumentNullException(nameof(tele));
            }

            // The secure dispatcher builds received telegrams with Direction.Outgoing, so that is
            // the one direction this pipeline takes; anything else throws before queueing.
            if (tele.Direction != Direction.Outgoing)
            {
                throw new ArgumentException("Wrong pipeline direction was chosen", nameof(tele));
            }

            return base.ProcessAsync(tele);
        }

        public override Task WaitingForConsumerAsync(CancellationToken cancellationToken)
        {
            // Overrides the base no-op, so the queue loop holds each telegram until the controller
            // connection task completes or the token is canceled.
            return _controller.WaitForConnectionAsync(cancellationToken);
        }
    }
}
