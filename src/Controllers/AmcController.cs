/*
 * Serves JSON-RPC commands over a named pipe called AmcControl, one client connection at a time.
 * RunAsync creates a pipe, waits for a client and reads lines until the client leaves. It then
 * disposes the pipe and starts over until cancellation. The command builder parses each line into
 * a request id and a command, the command execution service runs it, and one JsonRpcResponse line
 * is written back on the same pipe. Commands start without waiting for earlier ones, so replies
 * can come back in a different order than the requests and are matched by id.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Commands;
using Ixdalin.AmcGateway.Application.Services.CommandHandler;
using Ixdalin.AmcGateway.Application.Services.MessageBuilder;
using Ixdalin.AmcGateway.Contracts;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.NamedPipes;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Controllers
{
    /// <inheritdoc />
    internal sealed class AmcController : IAmcController, INamedPipeController
    {
        #region Fields

        /// <summary>
        /// The scrubber is static and shared, and it is used only to clean command text before it
        /// is logged.
        /// </summary>
        private static readonly JsonDataScrubber _scrubber = new JsonDataScrubber();
        private readonly ILogger<AmcController> _logger;
        private readonly INamedPipeFactory _namedPipeFactory;
        private readonly ICommandBuilder _builder;
        private readonly ICommandExecutionService _cmdExecService;

        #endregion

        #region Controller implementation

        /// <summary>
        /// Initializes the <see cref="AmcController"/> class.
        /// </summary>
        /// <param name="logger">The (injected) logger object</param>
        /// <param name="namedPipeFactory">The (injected) named pipe factory</param>
        /// <param name="builder">The (injected) command builder object</param>
        /// <param name="cmdExec">The (injected) command execution service</param>
        public AmcController(ILogger<AmcController> logger, INamedPipeFactory namedPipeFactory, ICommandBuilder builder, ICommandExecutionService cmdExec)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _namedPipeFactory = namedPipeFactory ?? throw new ArgumentNullException(nameof(namedPipeFactory));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _cmdExecService = cmdExec ?? throw new ArgumentNullException(nameof(cmdExec));
        }

        /// <inheritdoc />
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // Each pass serves one client. The pipe is disposed in finally even when waiting or
            // reading throws; such an exception then ends RunAsync.
            while (!cancellationToken.IsCancellationRequested)
            {
                INamedPipe? pipe = null;
                try
                {
                    pipe = _namedPipeFactory.CreateNamedPipeStream("AmcControl", PipeDirection.InOut, -1);
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    await ReceiveMessageAsync(pipe, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (pipe != null)
                    {
                        await pipe.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Loops until the client disconnects or cancellation is requested. A null line is skipped,
        /// and IsConnected is checked again.
        /// </summary>
        private async Task ReceiveMessageAsync(INamedPipe pipe, CancellationToken cancellationToken)
        {
            while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                var data = await pipe.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                switch (data)
                {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                    case not null:
                        // Not awaited, so the next line can be read while this command runs.
                        // ExecuteCommandAsync catches parse, write and handling exceptions itself,
                        // so the dropped task does not fault unobserved.
                        ExecuteCommandAsync(pipe, data);
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                        break;
                }
            }
        }

        /// <summary>
        /// If Parse throws, requestId is still null, so that error reply carries no id.
        /// </summary>
        private async Task ExecuteCommandAsync(INamedPipe pipe, string data)
        {
            string? requestId = null;
            IAppCommand? cmd;
            try
            {
                (requestId, cmd) = _builder.Parse(data);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to parse the received command: '{0}'", _scrubber.Scrub(data));

                // A parse error is answered with FormatError and the exception's message.
                var jsonResponse = JsonRpcResponse.BuildExceptionResponse(requestId, JsonErrorCodes.FormatError, ex);
                try
                {
                    await pipe.WriteLineAsync(jsonResponse.ToString()).ConfigureAwait(false);
                }
                catch (Exception writeEx)
                {
                    // Nothing observes this task, so a reply that cannot be written is logged here.
                    _logger.LogError(writeEx, "Failed to answer the command that did not parse");
                }
                return;
            }

            try
            {
                // Any failure while handling the command or writing its reply is only logged,
                // because no caller awaits this task.
                await HandleCommandAsync(pipe, data, requestId, cmd).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process command");
            }
        }

        /// <summary>
        /// A null command from Parse means the method is unknown and gets a MethodNotFound reply.
        /// Otherwise the command runs, and its result or exception decides the reply.
        /// </summary>
        private async Task HandleCommandAsync(INamedPipe pipe, string data, string? requestId, IAppCommand? cmd)
        {
            if (cmd == null)
            {
                _logger.LogWarning("The requested command is not known: '{0}'", _scrubber.Scrub(data));

                var jsonResponse = JsonRpcResponse.BuildFailureResponse(requestId, JsonErrorCodes.MethodNotFound, "Method not found");
                await pipe.WriteLineAsync(jsonResponse.ToString()).ConfigureAwait(false);
                return;
            }

            // The stopwatch times only the execution call, for the log lines below.
            var sw = Stopwatch.StartNew();
            var result = await _cmdExecService.ExecuteAsync(cmd).ConfigureAwait(false);
            sw.Stop();

            // Execution reports failure through result.Exception instead of throwing. It becomes
            // an ApplicationError reply that carries the exception message.
            if (result.Exception != null)
            {
                _logger.LogWarning(result.Exception, "Failed to handle the received command: '{0}' (Execution time: {1}ms)", cmd, sw.ElapsedMilliseconds);

                var jsonResponse = JsonRpcResponse.BuildExceptionResponse(requestId, JsonErrorCodes.ApplicationError, result.Exception);
                await pipe.WriteLineAsync(jsonResponse.ToString()).ConfigureAwait(false);
            }
            else
            {
                _logger.LogDebug(result.Exception, "Executed command: '{0}' (Execution time: {1}ms)", cmd, sw.ElapsedMilliseconds);

                // A success reply carries result.Result, which may be null.
                var jsonResponse = JsonRpcResponse.BuildSuccessResponse(requestId, result.Result);
                await pipe.WriteLineAsync(jsonResponse.ToString()).ConfigureAwait(false);
            }
        }

        #endregion
    }
}
