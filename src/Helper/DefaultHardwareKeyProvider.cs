/*
 * Key provider with no custom key that reports provisioning mode. GetCustomKeyAsync always throws
 * NotSupportedException. GetProvisionKeyAsync completes at once with a null key marked as a
 * provisioning key, whatever the endpoint.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Helper
{
    internal sealed class DefaultHardwareKeyProvider : IDeviceCommunicationKeyProvider
    {
        public Task<(byte[]? Current, byte[]? Previous)> GetCustomKeyAsync(EndPoint? endpoint, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Custom key credential not supported");
        }

        public Task<(byte[]? Key, bool ProvisioningKey)> GetProvisionKeyAsync(EndPoint? endpoint, CancellationToken cancellationToken)
        {
            // The cast gives the tuple's first element the byte[]? type that the declared return
            // type needs.
            return Task.FromResult(((byte[]?)null, true));
        }
    }
}
