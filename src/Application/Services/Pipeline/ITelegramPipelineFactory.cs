/*
 * A factory for the sending and receiving kinds of telegram pipeline.
 */
namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
	internal interface ITelegramPipelineFactory
	{
		ISendingTelegramPipeline CreateSendingTelegramPipeline();
		IReceivingTelegramPipeline CreateReceivingTelegramPipeline();
	}
}
