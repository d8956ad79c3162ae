/*
 * Sends one telegram asynchronously.
 */
using Ixdalin.AmcGateway.Models;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
	internal interface ITelegramSender
	{
		Task SendAsync(Telegram telegram);
	}
}
