/*
 * Sending-pipeline action that passes the telegram to whichever sender the context's callback
 * returns at the time of the call. It returns that send's task so the pipeline awaits it.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline.Actions
{
	/// <summary>
	/// Action to publish the associated telegram to the AMC
	/// </summary>
	internal sealed class PublishToAmcAction : ISendingTelegramPipelineAction
	{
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

			return context.Sender.SendAsync(tele);
		}
	}
}
