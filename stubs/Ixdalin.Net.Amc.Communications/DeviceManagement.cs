// Stand-in for the device management part of the device maker's library, which can't be had:
// capability queries and the cold start, answered by the AMC device stand-in.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.DeviceManagement
{
    public interface IDeviceCapabilityClient
    {
        Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default);

        Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceCapabilityClientFactory
    {
        Task<IClientSession<IDeviceCapabilityClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    public interface IDeviceManagementClient
    {
        Task RunColdStartAsync(CancellationToken cancellationToken = default);
    }

    public interface IDeviceManagementClientFactory
    {
        Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Capability sessions need no key.
    /// </summary>
    public sealed class DeviceCapabilityClientFactory : IDeviceCapabilityClientFactory
    {
        public Task<IClientSession<IDeviceCapabilityClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return DeviceConnection.OpenSessionAsync<IDeviceCapabilityClient>(endPoint, null, null, c => new DeviceCapabilityClient(c), cancellationToken);
        }
    }

    public sealed class DeviceManagementClientFactory : IDeviceManagementClientFactory
    {
        private readonly IDeviceCommunicationKeyProvider _keyProvider;

        public DeviceManagementClientFactory(IDeviceCommunicationKeyProvider keyProvider)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        public Task<IClientSession<IDeviceManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return DeviceConnection.OpenSessionAsync<IDeviceManagementClient>(endPoint, _keyProvider, null, c => new DeviceManagementClient(c), cancellationToken);
        }
    }

    internal sealed class DeviceCapabilityClient : IDeviceCapabilityClient
    {
        private readonly DeviceConnection _connection;

        public DeviceCapabilityClient(DeviceConnection connection) => _connection = connection;

        public async Task<bool> IsSmartSecSupportedAsync(CancellationToken cancellationToken = default)
        {
            return (await QueryAsync(cancellationToken).ConfigureAwait(false))[0] == "1";
        }

        public async Task<bool> IsHscSessionActiveAsync(CancellationToken cancellationToken = default)
        {
            return (await QueryAsync(cancellationToken).ConfigureAwait(false))[1] == "1";
        }

        // "OK <smartsec 0|1> <hsc session active 0|1>"
        private async Task<string[]> QueryAsync(CancellationToken cancellationToken)
        {
            return (await _connection.RequestAsync("CAPS", cancellationToken).ConfigureAwait(false)).Split(' ');
        }
    }

    internal sealed class DeviceManagementClient : IDeviceManagementClient
    {
        private readonly DeviceConnection _connection;

        public DeviceManagementClient(DeviceConnection connection) => _connection = connection;

        public Task RunColdStartAsync(CancellationToken cancellationToken = default)
        {
            return _connection.RequestAsync("COLDSTART", cancellationToken);
        }
    }
}
