/*
 * A telegram pipeline that takes a processing context in InitializeAsync, processes single
 * telegrams, and offers a cancellable wait for its consumer.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
	internal interface ITelegramPipeline
	{
		Task InitializeAsync(TelegramProcessingContext context);
		Task ProcessAsync(Telegram telegram);
		Task WaitingForConsumerAsync(CancellationToken cancellationToken);
	}
}
