/*
 * Adds an AMC by replacing any AMC registered under the same endpoint id: it removes that entry,
 * adds the endpoint with its configuration, then initializes it, and reports success if no call
 * throws.
 */
using Ixdalin.AmcGateway.Application.Services.AmcManager;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class NewAmcCommandHandler : BaseCommandHandler<NewAmcCommand>
	{
		public NewAmcCommandHandler(IAmcManagingService amcManagingService)
		{
			_amcManagingService = amcManagingService ?? throw new ArgumentNullException(nameof(amcManagingService));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(NewAmcCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			// Removing first turns the add into a replace. The boolean from RemoveAsync is
			// discarded, so an id that is not registered is not an error.
			await _amcManagingService.RemoveAsync(cmd.Endpoint.Id).ConfigureAwait(false);
			await _amcManagingService.AddAsync(cmd.Endpoint, cmd.Configuration).ConfigureAwait(false);
			await _amcManagingService.InitializeAmcAsync(cmd.Endpoint).ConfigureAwait(false);

			return new CommandExecutionResult("Connection established successfully");
		}

		private readonly IAmcManagingService _amcManagingService;
	}
}
