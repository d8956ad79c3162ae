/*
 * Receiving-pipeline action that forwards each telegram to the injected telegram controller and
 * returns the controller's task. The pipeline therefore waits for the hand-over before it runs
 * further actions.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Controllers;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline.Actions
{
	/// <summary>
	/// Action to forward the telegram to the LAC controller
	/// </summary>
	internal sealed class PublishToLacAction : IReceivingTelegramPipelineAction
	{
		private readonly ITelegramController _controller;

		public PublishToLacAction(ITelegramController controller)
		{
			_controller = controller ?? throw new ArgumentNullException(nameof(controller));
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

			// A failure thrown here is caught by the pipeline, which logs a warning and skips the
			// rest of the actions for this telegram.
			return _controller.SendTelegramAsync(tele);
		}
	}
}
