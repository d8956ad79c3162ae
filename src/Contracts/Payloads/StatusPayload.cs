/*
 * Reports two flags, DTLS support and provisioned state, both set only at initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class StatusPayload
    {
        public bool SupportsDTLS { get; init; }

        public bool IsProvisioned { get; init; }
    }
}
