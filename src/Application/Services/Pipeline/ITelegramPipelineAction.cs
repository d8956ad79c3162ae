/*
 * One pipeline step that processes a telegram within a given processing context.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
	internal interface ITelegramPipelineAction
	{
		Task ProcessAsync(TelegramProcessingContext context, Telegram tele);
	}
}
