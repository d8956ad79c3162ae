/*
 * The single entry point that executes any app command and returns its execution result.
 */
using Ixdalin.AmcGateway.Application.Commands;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Services.CommandHandler
{
	internal interface ICommandExecutionService
	{
		Task<CommandExecutionResult> ExecuteAsync(IAppCommand cmd);
	}
}
