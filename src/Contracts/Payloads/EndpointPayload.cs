/*
 * Describes an endpoint by AMC id, address and port; the port defaults to 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class EndpointPayload
    {
        public string? AmcId { get; set; }

        public string? Address { get; set; }

        public int Port { get; set; }
    }
}
