/*
 * Removes an AMC by passing the command's id to the managing service's RemoveAsync, then returns
 * an empty result. Exceptions propagate unchanged.
 */
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class RemoveAmcCommandHandler : BaseCommandHandler<RemoveAmcCommand>
	{
		public RemoveAmcCommandHandler(IAmcManagingService amcManagingService)
		{
			_amcManagingService = amcManagingService ?? throw new ArgumentNullException(nameof(amcManagingService));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(RemoveAmcCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			// The boolean from RemoveAsync is discarded, so the returned result is the same
			// whatever RemoveAsync reports.
			await _amcManagingService.RemoveAsync(cmd.AmcId).ConfigureAwait(false);

			return new CommandExecutionResult();
		}

		private readonly IAmcManagingService _amcManagingService;
	}
}
