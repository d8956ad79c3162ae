/*
 * Carries one optional key, settable only at initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class ProvisionConfigurationPayload
    {
        public string? Key { get; init; }
    }
}
