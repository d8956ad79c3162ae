using System.Diagnostics.CodeAnalysis;
using Serilog.Events;

namespace Ixdalin.AmcGateway.Configuration
{
    /// <summary>
    /// Represents the AMC logging options
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class AmcLoggingOptions
    {
        /// <summary>
        /// Gets or sets the logging directory
        /// </summary>
        public string? LoggingDir { get; set; }

        /// <summary>
        /// Gets or sets the max size of AMC logging file (optional) (set to 0 to disable size limit)
        /// </summary>
        /// <remarks>The default value is 10 MiB</remarks>
        public long MaxAmcLogFileSize { get; set; } = 10_000_000;

        /// <summary>
        /// Gets or sets the max number of retained files (optional) (set to 0 to disable number limit)
        /// </summary>
        /// <remarks>The default value is 10 files</remarks>
        public int MaxAmcLogFilesToRetain { get; set; } = 10;

        /// <summary>
        /// Gets or sets the default AMC log-level (optional)
        /// </summary>
        public LogEventLevel DefaultAmcLogLevel { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes at which a telegram is truncated
        /// </summary>
        /// <remarks>
        /// The default is 250 bytes. To disable, use <see cref="int.MaxValue"/>.
        /// </remarks>
        public int TruncateAmcTelegramsAfter { get; set; } = 250;
    }
}
