/*
 * Routes an IAppCommand to a handler for one concrete command type and turns exceptions thrown by
 * that handler into a CommandExecutionResult holding them.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;

namespace Ixdalin.AmcGateway.Application.Commands
{
    internal abstract class BaseCommandHandler<TCommand> : ICommandHandler
        where TCommand : IAppCommand
    {
        /// <inheritdoc />
        public bool CanHandle(IAppCommand cmd)
        {
            return cmd is TCommand;
        }

        /// <inheritdoc />
        public async Task<CommandExecutionResult> HandleAsync(IAppCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            // A command of another type yields a result holding an ArgumentException rather than a
            // throw; only null throws.
            if (cmd is TCommand tc)
            {
                return await HandleInternalAsync(tc).ConfigureAwait(false);
            }

            return new CommandExecutionResult(null, new ArgumentException("Wrong command handler", nameof(cmd)));
        }

        protected abstract Task<CommandExecutionResult> HandleAsync(TCommand command);

        private async Task<CommandExecutionResult> HandleInternalAsync(TCommand command)
        {
            try
            {
                // Typed as TCommand, the argument makes overload resolution pick the abstract
                // HandleAsync, not the public one.
                return await HandleAsync(command);
            }
            catch (Exception exc)
            {
                return new CommandExecutionResult(null, exc);
            }
        }
    }
}
