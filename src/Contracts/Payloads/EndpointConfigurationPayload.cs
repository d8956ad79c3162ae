/*
 * Pairs an endpoint with a configuration of any type T; either may be null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.AmcGateway.Contracts.Payloads
{
    [ExcludeFromCodeCoverage]
    internal sealed class EndpointConfigurationPayload<T>
    {
        public EndpointPayload? Endpoint { get; set; }

        public T? Configuration { get; set; }
    }
}
