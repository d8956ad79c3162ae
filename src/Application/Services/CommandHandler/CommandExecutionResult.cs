/*
 * Holds the outcome of one command execution: an optional result value, an optional exception, or
 * neither, since both default to null.
 */
using System;

namespace Ixdalin.AmcGateway.Application.Services.CommandHandler
{
    internal sealed class CommandExecutionResult
    {
        public CommandExecutionResult(object? result = null, Exception? exc = null)
        {
            Result = result;
            Exception = exc;
        }

        public object? Result { get; }

        public Exception? Exception { get; }
    }
}
