// Stand-in for the key management part of the device maker's library, which can't be had:
// enrolls a custom key on the AMC device stand-in.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.KeyManagement
{
    public interface IKeyManagementClient
    {
        /// <summary>
        /// Makes the given key the device's custom key.
        /// </summary>
        Task ChangeCredentialAsync(byte[] key, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Key management sessions authenticate with the key the device holds; a device without
    /// SmartSec refuses them.
    /// </summary>
    public sealed class KeyManagementClientFactory
    {
        private readonly IAmcLogger _amcLogger;
        private readonly IDeviceCommunicationKeyProvider _keyProvider;

        public KeyManagementClientFactory(IAmcLogger amcLogger, IDeviceCommunicationKeyProvider keyProvider)
        {
            _amcLogger = amcLogger ?? throw new ArgumentNullException(nameof(amcLogger));
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        public Task<IClientSession<IKeyManagementClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return DeviceConnection.OpenSessionAsync<IKeyManagementClient>(endPoint, _keyProvider, "KEYMGMT", c => new KeyManagementClient(c, _amcLogger), cancellationToken);
        }
    }

    internal sealed class KeyManagementClient : IKeyManagementClient
    {
        private readonly DeviceConnection _connection;
        private readonly IAmcLogger _amcLogger;

        public KeyManagementClient(DeviceConnection connection, IAmcLogger amcLogger)
        {
            _connection = connection;
            _amcLogger = amcLogger;
        }

        public async Task ChangeCredentialAsync(byte[] key, CancellationToken cancellationToken = default)
        {
            if (key == null || key.Length == 0) throw new ArgumentNullException(nameof(key));

            await _connection.RequestAsync("SETKEY " + Convert.ToHexString(key), cancellationToken).ConfigureAwait(false);

            var endPoint = (IPEndPoint)_connection.EndPoint;
            _amcLogger.LogInformation(new DnsEndPoint(endPoint.Address.ToString(), endPoint.Port), Direction.Send, "Custom key enrolled");
        }
    }
}
