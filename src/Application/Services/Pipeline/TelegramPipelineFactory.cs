/*
 * Hands out sending and receiving pipelines by invoking the delegate injected for each kind. Each
 * Create call invokes its delegate once, so whether it yields a new pipeline depends on those
 * delegates.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
    [ExcludeFromCodeCoverage]
    internal sealed class TelegramPipelineFactory : ITelegramPipelineFactory
    {
        private readonly Func<ISendingTelegramPipeline> _sendingFactory;
        private readonly Func<IReceivingTelegramPipeline> _receivingFactory;

        /// <summary>
        /// Both delegates are required; a null one throws at construction.
        /// </summary>
        public TelegramPipelineFactory(Func<ISendingTelegramPipeline> sendingFactory, Func<IReceivingTelegramPipeline> receivingFactory)
        {
            _sendingFactory = sendingFactory ?? throw new ArgumentNullException(nameof(sendingFactory));
            _receivingFactory = receivingFactory ?? throw new ArgumentNullException(nameof(receivingFactory));
        }

        public IReceivingTelegramPipeline CreateReceivingTelegramPipeline()
        {
            return _receivingFactory();
        }

        public ISendingTelegramPipeline CreateSendingTelegramPipeline()
        {
            return _sendingFactory();
        }
    }
}
