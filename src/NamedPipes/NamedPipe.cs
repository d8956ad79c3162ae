/*
 * Wraps the server end of one named pipe as a line-based ASCII text channel for telegrams. The
 * constructor creates the pipe. A caller awaits WaitForConnectionAsync and then exchanges lines
 * through ReadLineAsync and WriteLineAsync, which create their reader and writer over the same
 * stream on first use. Reads and writes have separate async locks, so one read can overlap one
 * write while calls of the same kind queue. A null read marks the session as ended, and
 * DisposeAsync releases the reader, the writer, the locks and finally the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Logging;
using Ixdalin.AmcGateway.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;

namespace Ixdalin.AmcGateway.NamedPipes
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class NamedPipe : INamedPipe, System.IAsyncDisposable
    {
        // Maximum buffer size
        private const int MAX_BUFFER_SIZE = 1048576;
        private readonly ILogger<NamedPipe> _logger;
        private readonly NamedPipeServerStream _pipe;
        private readonly string _pipeName;
        private readonly AsyncLock _readerLock;
        private readonly AsyncLock _writerLock;
        private StreamReader _reader;
        private StreamWriter _writer;
        private readonly ITelegramFormatter _formatter;
        /// <summary>
        /// Set once the reader returns null and never cleared here, so IsConnected stays false for
        /// this instance afterwards.
        /// </summary>
        private bool _endOfStream;

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedPipe"/> class.
        /// </summary>
        public NamedPipe(
            ILogger<NamedPipe> logger,
            ITelegramFormatter formatter,
            string pipeName,
            PipeDirection direction,
            int maxInstances = -1)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));

            // An empty name is rejected too, with the same exception type as a null name.
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            _logger.LogInformation("Creating pipe with name '{0}' ...", pipeName);
            _readerLock = new AsyncLock();
            _writerLock = new AsyncLock();
            // A maxInstances of -1 is the value NamedPipeServerStream takes as the most instances
            // the system allows. CurrentUserOnly lets only clients running as the same user
            // connect.
            _pipeName = pipeName;

            // only one client at a time / one or more servers at a time
            _pipe = new NamedPipeServerStream(
                pipeName,
                direction,
                maxInstances,
                // Off Windows a pipe is a Unix socket, which only knows byte mode.
                OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                MAX_BUFFER_SIZE,
                MAX_BUFFER_SIZE);
        }

        // Off Windows the pipe stays connected after the client has closed its end, so the end of
        // the stream ends the session there.
        public bool IsConnected => _pipe.IsConnected && !_endOfStream;

        public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
        {
            // The lock wait honours the token, so a caller queued behind another read can give up
            // before reading.
            using (await _readerLock.LockAsync(cancellationToken)
                                    .ConfigureAwait(false))
            {
                try
                {
                    if (_reader == null)
                    {
                        // leaveOpen is true, so disposing the reader never closes the pipe. Byte
                        // order marks are not looked for, and ASCII decoding turns bytes above 127
                        // into '?'.
                        _reader = new StreamReader(_pipe, Encoding.ASCII, false, MAX_BUFFER_SIZE, true);
                    }

                    // WithCancellation lets the caller stop waiting when the token fires. A line
                    // ends at \n, \r or \r\n, and the terminator is not part of the result.
                    var line = await _reader.ReadLineAsync()
                                            .WithCancellation(cancellationToken)
                                            .ConfigureAwait(false);

                    // Null means the client closed its end. The caller gets null, and the pipe no
                    // longer counts as connected.
                    if (line != null)
                    {
                        _logger.LogDebug("Read from pipe {0}: '{1}'", _pipeName, _formatter.FormatTelegram(line));
                    }
                    else
                    {
                        _endOfStream = true;
                    }

                    return line;
                }
                catch (Exception ex)
                {
                    // Every failure, cancellation included, reaches the caller as a plain
                    // Exception with the original as InnerException.
                    throw new Exception("Failed to read line from pipe", ex);
                }
            }
        }

        public async Task WriteLineAsync(string value)
        {
            // Null or empty values are dropped silently: no line break is written and the writer
            // is not created.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // This lock wait takes no token, so a writer waits until the current write has
            // finished.
            using (await _writerLock.LockAsync()
                                    .ConfigureAwait(false))
            {
                try
                {
                    if (_writer == null)
                    {
                        // AutoFlush pushes each line into the pipe as soon as it is written, and
                        // leaveOpen keeps the pipe alive when the writer is disposed.
                        _writer = new StreamWriter(_pipe, Encoding.ASCII, MAX_BUFFER_SIZE, true) { AutoFlush = true };
                    }

                    _logger.LogDebug("Writing to pipe {0}: '{1}'", _pipeName, _formatter.FormatTelegram(value));
                    await _writer.WriteLineAsync(value)
                                 .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to write line '{value}' to pipe", ex);
                }
            }
        }

        public async Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Waiting for client to connect to the pipe '{0}'...", _pipeName);

            // Completes once a client connects; cancelling the token ends the wait with an
            // exception.
            await _pipe.WaitForConnectionAsync(cancellationToken)
                       .ConfigureAwait(false);
            _logger.LogInformation("A client has connect to the pipe '{0}'...", _pipeName);
        }

        public ValueTask DisposeAsync()
        {
            _logger.LogInformation("Closing pipe '{0}'...", _pipeName);

            // The reader and writer are disposed while the stream is still open. Their failures
            // are only logged, so the pipe is still disposed.
            DisposeIgnoreExceptions(_reader);
            _reader = null;
            DisposeIgnoreExceptions(_writer);
            _writer = null;

            _readerLock.Dispose();
            _writerLock.Dispose();

            return _pipe.DisposeAsync();
        }

        private void DisposeIgnoreExceptions(IDisposable obj)
        {
            if (obj == null)
            {
                return;
            }

            try
            {
                obj.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to dispose object");
            }
        }
    }
}
