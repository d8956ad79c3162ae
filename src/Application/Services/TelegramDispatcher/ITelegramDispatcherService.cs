/*
 * A disposable telegram sender that is set up from an endpoint and configuration and connects
 * through a cancellable ConnectAsync.
 */
using Ixdalin.AmcGateway.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
	internal interface ITelegramDispatcherService : ITelegramSender, IDisposable
	{
		Task InitializeAsync(AmcEndpoint endpoint, AmcConfiguration config);
		Task ConnectAsync(CancellationToken cancellationToken);
	}
}
