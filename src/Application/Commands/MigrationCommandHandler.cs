/*
 * Migrates one AMC. It first asks the capabilities service whether the device already supports
 * SmartSec, and if it does, it returns a result without changing anything. Otherwise it upgrades
 * the firmware from the command's stream. It then enrolls the command's master key, using an
 * enrollment service built from a new DefaultHardwareKeyProvider. A cancellation in either phase
 * becomes a result that carries a TimeoutException. Any other exception is logged and rethrown.
 */
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.Credentials;
using Ixdalin.AmcGateway.Application.Services.Firmware;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.AmcGateway.Application.Services.Capabilities;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class MigrationCommandHandler : BaseCommandHandler<MigrationCommand>
	{
		/// <summary>
		/// All four dependencies are required; a null one throws here instead of failing later
		/// inside HandleAsync.
		/// </summary>
		public MigrationCommandHandler(
			ILogger<MigrationCommandHandler> logger,
			IAutoDeviceUpgradeFirmwareService autoUpgradeFirmwareService,
			Func<Net.Amc.Communications.IDeviceCommunicationKeyProvider, IEnrollCustomKeyService> credentialEnrollmentServiceFactory,
			IDeviceCapabilitiesService deviceCapabilitiesService)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_autoUpgradeFirmwareService = autoUpgradeFirmwareService ?? throw new ArgumentNullException(nameof(autoUpgradeFirmwareService));
			_enrollmentServiceFactory = credentialEnrollmentServiceFactory ?? throw new ArgumentNullException(nameof(credentialEnrollmentServiceFactory));
			_deviceCapabilitiesService = deviceCapabilitiesService ?? throw new ArgumentNullException(nameof(deviceCapabilitiesService));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(MigrationCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			// The factory runs on every call, with a new DefaultHardwareKeyProvider each time.
			var keyProvider = new DefaultHardwareKeyProvider();
			var enrollmentService = _enrollmentServiceFactory(keyProvider);
			// The 10-second token goes only to the capability check; the upgrade and enrollment
			// calls below are not given it.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			try
			{
				// Returning here keeps an AMC that already supports SmartSec from being upgraded
				// or re-keyed.
				if (await _deviceCapabilitiesService.IsSmartSecSupportedAsync(cmd.Endpoint, cts.Token).ConfigureAwait(false))
				{
					_logger.LogAmcInformation(cmd.Endpoint, "No action required, AMC is already migrated");

					return new CommandExecutionResult("AMC already migrated");
				}
			}
			catch (OperationCanceledException e)
			{
				_logger.LogAmcWarning(cmd.Endpoint, e, "Failed to reach AMC");

				// A cancellation does not throw; it becomes a result whose error is a
				// TimeoutException wrapping the original.
				return new CommandExecutionResult(null, new TimeoutException("Failed to reach AMC", e));
			}
			catch (Exception e)
			{
				_logger.LogAmcError(cmd.Endpoint, e, "Failed to migrate AMC");
				// A bare throw rethrows the original exception with its stack trace.
				throw;
			}
			
			try
			{
				_logger.LogAmcInformation(cmd.Endpoint, "Not supporting DTLS; initiating migration...");
				await _autoUpgradeFirmwareService.AutoUpgradeAsync(cmd.Endpoint, cmd.Firmware).ConfigureAwait(false);
				// Enrollment runs only after AutoUpgradeAsync completes; if the upgrade throws, no
				// key is enrolled.
				await enrollmentService.EnrollCustomKeyAsync(cmd.Endpoint, cmd.MasterKey).ConfigureAwait(false);
				return new CommandExecutionResult("AMC migrated successfully");
			}
			catch (OperationCanceledException e)
			{
				_logger.LogAmcWarning(cmd.Endpoint, e, "Failed to reach AMC");

				return new CommandExecutionResult(null, new TimeoutException("Failed to reach AMC", e));
			}
			catch (Exception e)
			{
				_logger.LogAmcError(cmd.Endpoint, e, "Failed to migrate AMC");
				throw;
			}
		}

		private readonly ILogger<MigrationCommandHandler> _logger;
		private readonly IAutoDeviceUpgradeFirmwareService _autoUpgradeFirmwareService;
		private readonly Func<Net.Amc.Communications.IDeviceCommunicationKeyProvider, IEnrollCustomKeyService> _enrollmentServiceFactory;
		private readonly IDeviceCapabilitiesService _deviceCapabilitiesService;
	}
}
