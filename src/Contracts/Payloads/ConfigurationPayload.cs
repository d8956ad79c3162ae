/*
 * Carries configuration values: a current and a previous key, each with an optional numeric key
 * type, and a logging switch.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class ConfigurationPayload
    {
        public int? CurrentKeyType { get; set; }

        public string? CurrentKey { get; set; }

        public int? PreviousKeyType { get; set; }

        public string? PreviousKey { get; set; }

        public bool EnableLogging { get; set; }
    }
}
