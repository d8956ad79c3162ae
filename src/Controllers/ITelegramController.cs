/*
 * A named pipe controller that can also wait for a connection and send telegrams; both calls
 * accept a cancellation token.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Controllers
{
	internal interface ITelegramController : INamedPipeController
	{
		Task WaitForConnectionAsync(CancellationToken cancellationToken);
		Task SendTelegramAsync(Telegram tele, CancellationToken cancellationToken = default);
	}
}
