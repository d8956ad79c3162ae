/*
 * Keeps one Serilog file logger per AMC endpoint, created on first use and cached in a concurrent
 * dictionary, so every call for the same DnsEndPoint writes to the same rolling files. Each public
 * log method funnels into Write, which picks the endpoint's logger and prefixes the message with
 * its direction. Dispose closes only the loggers that were actually created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Ixdalin.AmcGateway.Configuration;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.Net.Amc.Communications;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Ixdalin.AmcGateway.Application.Services.Logging
{
    /// <summary>
    /// Writes one log per AMC, named after its host and port, under AmcLoggingOptions.LoggingDir.
    /// A file is created with the first line written for its AMC.
    /// </summary>
    internal sealed class AmcLogger : IAmcLogger, IDisposable
    {
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}";
        private readonly AmcLoggingOptions _options;
        private readonly string _loggingDir;
        /// <summary>
        /// GetOrAdd may run its value factory more than once in a race and keep one result; because
        /// values are Lazy, the discarded wrappers never build a logger.
        /// </summary>
        private readonly ConcurrentDictionary<DnsEndPoint, Lazy<Logger>> _loggers = new ConcurrentDictionary<DnsEndPoint, Lazy<Logger>>();

        public AmcLogger(IOptions<AmcLoggingOptions> options)
        {
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            // Expanded as the main log's directory is; a missing directory fails here.
            _loggingDir = Environment.ExpandEnvironmentVariables(_options.LoggingDir);
        }

        /// <inheritdoc />
        public void LogTelegram(DnsEndPoint endpoint, Direction direction, string telegram)
        {
            // The telegram goes in as the value of the {Telegram} property, so braces inside it
            // are not read as template holes.
            if (telegram == null) throw new ArgumentNullException(nameof(telegram));

            Write(endpoint, LogEventLevel.Information, null, direction, "{Telegram}", telegram.Left(_options.TruncateAmcTelegramsAfter));
        }

        /// <inheritdoc />
        public void LogDebug(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters) =>
            Write(endpoint, LogEventLevel.Debug, null, direction, format, parameters);

        /// <inheritdoc />
        public void LogInformation(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters) =>
            Write(endpoint, LogEventLevel.Information, null, direction, format, parameters);

        /// <inheritdoc />
        public void LogWarning(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters) =>
            Write(endpoint, LogEventLevel.Warning, null, direction, format, parameters);

        /// <inheritdoc />
        public void LogError(DnsEndPoint endpoint, Direction direction, Exception exc, string format, params object[] parameters) =>
            Write(endpoint, LogEventLevel.Error, exc, direction, format, parameters);

        public void Dispose()
        {
            foreach (var logger in _loggers.Values)
            {
                // Skips wrappers whose logger was never built, so disposing does not create
                // loggers just to close them.
                if (logger.IsValueCreated)
                {
                    logger.Value.Dispose();
                }
            }
        }

        private void Write(DnsEndPoint endpoint, LogEventLevel level, Exception? exc, Direction direction, string format, params object[] parameters)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));

            // Lazy, so that two threads never open the same file twice.
            var logger = _loggers.GetOrAdd(endpoint, ep => new Lazy<Logger>(() => CreateLogger(ep))).Value;
            // Every direction other than Incoming gets the AMC -> LAC prefix.
            var prefix = direction == Direction.Incoming ? "LAC -> AMC: " : "AMC -> LAC: ";
            // The prefix is joined to the format itself, so the parameters still bind to the holes
            // in format; events below DefaultAmcLogLevel are dropped by this logger.
            logger.Write(level, exc, prefix + format, parameters);
        }

        /// <summary>
        /// Example: host amc1 and port 4711 give files named amc1_4711- followed by the day's date
        /// and .log. When a file reaches the size limit, Serilog rolls to a file of the same day
        /// with a numbered suffix. Negative limits are treated like 0.
        /// </summary>
        private Logger CreateLogger(DnsEndPoint endpoint)
        {
            // 0 turns the size or count limit off.
            return new LoggerConfiguration()
                .MinimumLevel.Is(_options.DefaultAmcLogLevel)
                .WriteTo.File(
                    Path.Combine(_loggingDir, $"{endpoint.Host}_{endpoint.Port}-.log"),
                    outputTemplate: OutputTemplate,
                    encoding: Encoding.UTF8,
                    fileSizeLimitBytes: _options.MaxAmcLogFileSize > 0 ? _options.MaxAmcLogFileSize : null,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: _options.MaxAmcLogFilesToRetain > 0 ? _options.MaxAmcLogFilesToRetain : null)
                .CreateLogger();
        }
    }
}
