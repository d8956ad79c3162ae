using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Configuration
{
    /// <summary>
    /// Represents the general global settings
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class AmcGatewayOptions
    {
        /// <summary>
        /// Gets or sets the logging directory (optional).
        /// </summary>
        public string? LoggingDir { get; set; }

        /// <summary>
        /// Gets or sets the amount of seconds after which a pending response is dropped (optional).
        /// </summary>
        /// <remarks>The default is 5s</remarks>
        public int TelegramExpireTimeout { get; set; } = 5;

        /// <summary>
        /// Gets or sets the amount of seconds after which a spontaneous issued sumstate is considered stale(optional).
        /// </summary>
        /// <remarks>The default is 90s</remarks>
        public double StaleDetectionTimeout { get; set; } = 90;
    }
}
