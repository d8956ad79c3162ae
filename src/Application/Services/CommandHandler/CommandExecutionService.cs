/*
 * Dispatches an application command to the first registered handler that says it can handle it,
 * and wraps the outcome in a CommandExecutionResult. The handler list is fixed at construction
 * with null entries removed, so registration order decides which handler wins when several match.
 * Apart from a null command, unsupported commands and exceptions from HandleAsync are returned in
 * the result's Exception rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Commands;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.CommandHandler
{
    /// <summary>
    /// Executes commands
    /// </summary>
    internal sealed class CommandExecutionService : ICommandExecutionService
    {
        private readonly ILogger<CommandExecutionService> _logger;
        private readonly IEnumerable<ICommandHandler> _cmdHandlers;

        /// <summary>
        /// Initializes an instance of <see cref="CommandExecutionService"/>
        /// </summary>
        public CommandExecutionService(ILogger<CommandExecutionService> logger, IEnumerable<ICommandHandler> commandHandlers)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Null entries are filtered out before ToList, so later CanHandle calls never hit a
            // null handler, and the sequence is materialized once rather than re-enumerated on
            // every execution.
            _cmdHandlers = commandHandlers?.Where(x => x != null)?.ToList() ?? throw new ArgumentNullException(nameof(commandHandlers));

            // Checked after filtering, so a sequence that contains only nulls is rejected just
            // like an empty one.
            if (!_cmdHandlers.Any())
            {
                throw new ArgumentException("No command handler are given!", nameof(commandHandlers));
            }
        }


        /// <summary>
        /// Executes the given command
        /// </summary>
        /// <param name="cmd">Command</param>
        public async Task<CommandExecutionResult> ExecuteAsync(IAppCommand cmd)
        {
            if (cmd == null) { throw new ArgumentNullException(nameof(cmd)); }

            // First match wins. CanHandle runs outside the try block, so any exception it throws
            // reaches the caller.
            ICommandHandler? cmdHandler = _cmdHandlers.FirstOrDefault(x => x.CanHandle(cmd));
            if (cmdHandler is null)
            {
                _logger.LogWarning("The given command is not supported: {0}", cmd.GetType().FullName);
                // The command is not thrown back as unsupported; the caller receives a failed
                // result with NotSupportedException instead.
                return new CommandExecutionResult(exc: new NotSupportedException());
            }

            try
            {
                _logger.LogDebug("Starting execution of command: {0}", cmd.GetType().Name);
                // The handler's own result is returned unchanged; only exceptions from HandleAsync
                // are caught and converted below.
                CommandExecutionResult res = await cmdHandler.HandleAsync(cmd).ConfigureAwait(false);
                _logger.LogDebug("Completed executing command: {0}", cmd.GetType().Name);

                return res;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Failed executing command: {0}", cmd.GetType().Name);
                return new CommandExecutionResult(exc: exc);
            }
        }
    }
}
