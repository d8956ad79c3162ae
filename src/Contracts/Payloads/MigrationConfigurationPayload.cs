/*
 * Carries an optional key and an optional firmware value, both freely settable.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class MigrationConfigurationPayload
    {
        public string? Key { get; set; }

        public string? Firmware { get; set; }
    }
}
