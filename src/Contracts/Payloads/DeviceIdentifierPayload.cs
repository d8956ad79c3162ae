/*
 * Carries one optional AMC identifier, settable only at initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class DeviceIdentifierPayload
    {
        public string? AmcId { get; init; }
    }
}
