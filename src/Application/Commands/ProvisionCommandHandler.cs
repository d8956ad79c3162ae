/*
 * Enrolls the command's master key on an AMC through an enrollment service that the factory
 * creates on each call from a new DefaultHardwareKeyProvider. A cancellation becomes a result
 * wrapping a TimeoutException. Any other exception is logged as an error and rethrown.
 */
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.Credentials;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.Net.Amc.Communications;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Ixdalin.AmcGateway.Application.Commands
{
	internal sealed class ProvisionCommandHandler : BaseCommandHandler<ProvisionCommand>
	{
		public ProvisionCommandHandler(
			ILogger<ProvisionCommandHandler> logger,
			Func<IDeviceCommunicationKeyProvider, IEnrollCustomKeyService> keyEnrollmentServiceFactory)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_keyEnrollmentServiceFactory = keyEnrollmentServiceFactory ?? throw new ArgumentNullException(nameof(keyEnrollmentServiceFactory));
		}

		protected override async Task<CommandExecutionResult> HandleAsync(ProvisionCommand cmd)
		{
			if (cmd == null)
			{
				throw new ArgumentNullException(nameof(cmd));
			}

			var keyProvider = new DefaultHardwareKeyProvider();
			var enrollmentService = _keyEnrollmentServiceFactory(keyProvider);

			// Here the 10-second token is passed to EnrollCustomKeyAsync itself, so the enrollment
			// call receives this timeout.
			using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
			try
			{
				await enrollmentService.EnrollCustomKeyAsync(cmd.Endpoint, cmd.MasterKey, cts.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException e)
			{
				_logger.LogAmcWarning(cmd.Endpoint, e, "Failed to reach AMC");

				return new CommandExecutionResult(null, new TimeoutException("Failed to reach AMC", e));
			}
			catch (Exception e)
			{
				_logger.LogAmcError(cmd.Endpoint, e, "Failed to provision AMC");
				throw;
			}
			// Reached only when enrollment completed without throwing.
			return new CommandExecutionResult("Key provisioned successfully");
		}

		private readonly ILogger<ProvisionCommandHandler> _logger;
		private readonly Func<IDeviceCommunicationKeyProvider, IEnrollCustomKeyService> _keyEnrollmentServiceFactory;
	}
}
