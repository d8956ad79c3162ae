/*
 * Carries one optional firmware value, settable only at initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class UpgradeConfigurationPayload
    {
        public string? Firmware { get; init; }
    }
}
