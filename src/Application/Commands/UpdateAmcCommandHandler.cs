/*
 * Updates an AMC by handing the command's endpoint and configuration to the managing service and
 * returning an empty result.
 */
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class UpdateAmcCommandHandler : BaseCommandHandler<UpdateAmcCommand>
	{
		public UpdateAmcCommandHandler(IAmcManagingService amcManagingService)
		{
			_amcManagingService = amcManagingService ?? throw new ArgumentNullException(nameof(amcManagingService));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(UpdateAmcCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			// This is the only step: unlike the add path, no remove or initialize call is made,
			// and exceptions propagate unchanged.
			await _amcManagingService.UpdateAsync(cmd.Endpoint, cmd.Configuration).ConfigureAwait(false);

			return new CommandExecutionResult();
		}

		private readonly IAmcManagingService _amcManagingService;
	}
}
