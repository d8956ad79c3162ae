// Stand-in for the access management part of the device maker's library, which can't be had:
// transparent sessions that carry packets to and from the AMC device stand-in.
using System;
using System.Net;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.AccessManagement
{
    /// <summary>
    /// Sends packets to the device and publishes each packet the device sends.
    /// </summary>
    public interface ITransparentAccessClient
    {
        IObservable<byte[]> WhenPacketReceived { get; }

        Task SendAsync(byte[] packet, CancellationToken cancellationToken);
    }

    public interface ITransparentClassicAccessClientFactory
    {
        Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    public interface ITransparentSecureAccessClientFactory
    {
        Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Unencrypted transparent sessions; they need no key.
    /// </summary>
    public sealed class TransparentClassicAccessClientFactory : ITransparentClassicAccessClientFactory
    {
        public Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return TransparentAccessClient.OpenAsync(endPoint, null, "CLASSIC", cancellationToken);
        }
    }

    /// <summary>
    /// Secure (SmartSec) transparent sessions, authenticated with a key the device holds.
    /// </summary>
    public sealed class TransparentSecureAccessClientFactory : ITransparentSecureAccessClientFactory
    {
        private readonly IDeviceCommunicationKeyProvider _keyProvider;

        public TransparentSecureAccessClientFactory(IDeviceCommunicationKeyProvider keyProvider)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        public Task<IClientSession<ITransparentAccessClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return TransparentAccessClient.OpenAsync(endPoint, _keyProvider, "SECURE", cancellationToken);
        }
    }

    internal sealed class TransparentAccessClient : ITransparentAccessClient
    {
        private readonly DeviceConnection _connection;
        private readonly Subject<byte[]> _packets = new Subject<byte[]>();

        private TransparentAccessClient(DeviceConnection connection)
        {
            _connection = connection;
        }

        public IObservable<byte[]> WhenPacketReceived => _packets;

        public static Task<IClientSession<ITransparentAccessClient>> OpenAsync(EndPoint endPoint, IDeviceCommunicationKeyProvider? keyProvider, string mode, CancellationToken cancellationToken)
        {
            return DeviceConnection.OpenSessionAsync<ITransparentAccessClient>(endPoint, keyProvider, mode, connection =>
            {
                var client = new TransparentAccessClient(connection);
                _ = client.ReceiveAsync();
                return client;
            }, cancellationToken);
        }

        public Task SendAsync(byte[] packet, CancellationToken cancellationToken)
        {
            if (packet == null) throw new ArgumentNullException(nameof(packet));

            return _connection.WriteLineAsync("PKT " + Convert.ToBase64String(packet), cancellationToken);
        }

        // Publishes every "PKT <base64>" line until the connection closes.
        private async Task ReceiveAsync()
        {
            try
            {
                string? line;
                while ((line = await _connection.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) != null)
                {
                    if (line.StartsWith("PKT ", StringComparison.Ordinal))
                    {
                        _packets.OnNext(Convert.FromBase64String(line[4..]));
                    }
                }
            }
            catch (Exception)
            {
                // the session was closed
            }

            _packets.OnCompleted();
        }
    }
}
