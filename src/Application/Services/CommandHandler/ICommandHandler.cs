/*
 * A handler contract: CanHandle tells whether this handler accepts a command, and HandleAsync
 * executes it.
 */
using Ixdalin.AmcGateway.Application.Commands;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.CommandHandler
{
	internal interface ICommandHandler
	{
		bool CanHandle(IAppCommand cmd);
		Task<CommandExecutionResult> HandleAsync(IAppCommand cmd);
	}
}
