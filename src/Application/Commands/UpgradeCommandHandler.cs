/*
 * Runs the automatic firmware upgrade for one AMC from the command's stream. A cancellation
 * becomes a failed result that wraps a TimeoutException. Any other exception is logged as an error
 * and rethrown.
 */
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.Firmware;
using Ixdalin.AmcGateway.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class UpgradeCommandHandler : BaseCommandHandler<UpgradeCommand>
	{
		public UpgradeCommandHandler(
			ILogger<UpgradeCommandHandler> logger,
			IAutoDeviceUpgradeFirmwareService autoUpgradeFirmwareService)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_autoUpgradeFirmwareService = autoUpgradeFirmwareService ?? throw new ArgumentNullException(nameof(autoUpgradeFirmwareService));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(UpgradeCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			try
			{
				// No cancellation token is passed, so AutoUpgradeAsync runs with its default
				// token; there is no timeout of the kind the migration check uses.
				await _autoUpgradeFirmwareService.AutoUpgradeAsync(cmd.Endpoint, cmd.Firmware).ConfigureAwait(false);
				return new CommandExecutionResult("AMC upgraded successfully");
			}
			catch (OperationCanceledException e)
			{
				_logger.LogAmcWarning(cmd.Endpoint, e, "Failed to reach AMC");

				return new CommandExecutionResult(null, new TimeoutException("Failed to reach AMC", e));
			}
			catch (Exception e)
			{
				_logger.LogAmcError(cmd.Endpoint, e, "Failed to upgrade AMC");
				throw;
			}
		}

		private readonly ILogger<UpgradeCommandHandler> _logger;
		private readonly IAutoDeviceUpgradeFirmwareService _autoUpgradeFirmwareService;
	}
}
