/*
 * Reports whether an AMC supports SmartSEC and whether it is provisioned, combining a capability
 * query with a check of which key the device uses. The key is checked only when SmartSEC is
 * supported, so an unsupported device always reports as not provisioned. A timeout becomes a
 * TimeoutException inside the result; any other failure is logged and rethrown, after which the
 * base handler wraps it into a result too.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Capabilities;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.KeyVerification;
using Ixdalin.AmcGateway.Contracts.Payloads;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Models;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Commands
{
    internal sealed class GetStatusCommand : IAppCommand
    {
        public GetStatusCommand(AmcEndpoint endpoint)
        {
            // A null endpoint is rejected here, so the handler can use cmd.Endpoint without
            // checks.
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        /// <summary>
        ///     Gets the unique identification of the AMC the command belongs to
        /// </summary>
        public AmcEndpoint Endpoint { get; }


        #region Overrides of Object

        /// <inheritdoc />
        public override string ToString()
        {
            return $"GetStatusCommand(endpoint={Endpoint})";
        }

        #endregion
    }

    internal sealed class GetStatusCommandHandler : BaseCommandHandler<GetStatusCommand>
    {
        private readonly Microsoft.Extensions.Logging.ILogger<GetStatusCommandHandler> _logger;
        private readonly IDeviceCapabilitiesService _deviceCapabilitiesService;
        private readonly IKeyVerificationService _keyVerificationService;

        public GetStatusCommandHandler(
            Microsoft.Extensions.Logging.ILogger<GetStatusCommandHandler> logger,
            IDeviceCapabilitiesService deviceCapabilitiesService,
            IKeyVerificationService keyVerificationService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _deviceCapabilitiesService = deviceCapabilitiesService ?? throw new ArgumentNullException(nameof(deviceCapabilitiesService));
            _keyVerificationService = keyVerificationService ?? throw new ArgumentNullException(nameof(keyVerificationService));
        }

        /// <inheritdoc />
        protected override async Task<CommandExecutionResult> HandleAsync(GetStatusCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            try
            {
                _logger.LogAmcInformation(cmd.Endpoint, "Obtaining AMC status - Checking for SmartSEC support...");

                // Each device query gets its own 10-second budget, so the whole status check can
                // take about 20 seconds before a timeout is reported.
                using var dcts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var dtlsSupported = await _deviceCapabilitiesService
                    .IsSmartSecSupportedAsync(cmd.Endpoint, dcts.Token)
                    .ConfigureAwait(false);

                bool isProvisioned;
                if (dtlsSupported)
                {
                    _logger.LogAmcInformation(cmd.Endpoint, "Obtaining AMC status - Checking used key type...");

                    using var kcts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var res = await _keyVerificationService.VerifyUsedKeyAsync(cmd.Endpoint, null, kcts.Token).ConfigureAwait(false);
                    // Any key other than the provisioning key counts as provisioned.
                    isProvisioned = res != UsedDeviceKey.ProvisionKey;
                }
                else
                {
                    isProvisioned = false;
                }

                // Example: a SmartSEC device answering with a key other than the provisioning key
                // gives SupportsDTLS=true, IsProvisioned=true; one answering with the provisioning
                // key gives true/false.
                var sts = new StatusPayload
                {
                    SupportsDTLS = dtlsSupported,
                    IsProvisioned = isProvisioned
                };

                _logger.LogAmcInformation(cmd.Endpoint,
                    "Status: supports-dtls={SupportsDtls}/provisioned={IsProvisioned}",
                    sts.SupportsDTLS, sts.IsProvisioned);

                return new CommandExecutionResult(sts, null);
            }
            catch (OperationCanceledException exc)
            {
                // The token sources here cancel only on their timeouts, so this case is reported
                // as a TimeoutException in the result rather than thrown.
                _logger.LogAmcWarning(cmd.Endpoint, exc, "Failed to reach AMC");
                return new CommandExecutionResult(null, new TimeoutException("Failed to reach AMC", exc));
            }
            catch (Exception exc)
            {
                _logger.LogAmcError(cmd.Endpoint, exc, "Failed to get AMC status");

                // Rethrowing keeps the original stack; BaseCommandHandler then catches it and
                // returns it inside a CommandExecutionResult.
                throw;
            }
        }
    }
}
