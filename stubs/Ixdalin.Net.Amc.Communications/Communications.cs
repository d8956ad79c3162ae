// Stand-in for the device maker's library Ixdalin.Net.Amc.Communications, which can't be had.
// It holds only what the gateway calls and talks to the AMC device stand-in (stubs/AmcDevice)
// with one text line per request over TCP; README.md gives the protocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// Way of a telegram: from the local access-control process to the AMC, or back.
    /// </summary>
    public enum Direction
    {
        Incoming = 0,
        Lac = Incoming,
        Send = Incoming,
        Outgoing = 1,
        Amc = Outgoing,
    }

    /// <summary>
    /// Hands out the keys a session authenticates with.
    /// </summary>
    public interface IDeviceCommunicationKeyProvider
    {
        /// <summary>
        /// The key for a device on its provisioning key; ProvisioningKey true means the device's built-in one.
        /// </summary>
        Task<(byte[]? Key, bool ProvisioningKey)> GetProvisionKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default);

        /// <summary>
        /// The current and previous custom keys for a device that holds a custom key.
        /// </summary>
        Task<(byte[]? Current, byte[]? Previous)> GetCustomKeyAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// One connection to a device; disposing it closes the connection.
    /// </summary>
    public interface IClientSession<out T> : IDisposable
    {
        T Client { get; }
    }

    /// <summary>
    /// Per-device log.
    /// </summary>
    public interface IAmcLogger
    {
        void LogTelegram(DnsEndPoint endpoint, Direction direction, string telegram);
        void LogDebug(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters);
        void LogInformation(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters);
        void LogWarning(DnsEndPoint endpoint, Direction direction, string format, params object[] parameters);
        void LogError(DnsEndPoint endpoint, Direction direction, Exception exc, string format, params object[] parameters);
    }

    internal sealed class ClientSession<T> : IClientSession<T>
    {
        private readonly DeviceConnection _connection;

        public ClientSession(DeviceConnection connection, T client)
        {
            _connection = connection;
            Client = client;
        }

        public T Client { get; }

        public void Dispose() => _connection.Dispose();
    }

    /// <summary>
    /// A line-based TCP connection to a device: one request line, answered by "OK ..." or "ERR ...".
    /// </summary>
    internal sealed class DeviceConnection : IDisposable
    {
        // The key every device holds until a custom key is enrolled.
        private static readonly byte[] BuiltInProvisioningKey = SHA256.HashData(Encoding.ASCII.GetBytes("AMC built-in provisioning key"));

        private readonly TcpClient _client = new TcpClient();
        private StreamReader? _reader;
        private StreamWriter? _writer;

        public EndPoint EndPoint { get; private set; } = null!;

        /// <summary>
        /// Connects; with a key provider, authenticates when the device supports SmartSec.
        /// </summary>
        private static async Task<DeviceConnection> OpenAsync(EndPoint endPoint, IDeviceCommunicationKeyProvider? keyProvider, CancellationToken cancellationToken)
        {
            if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));

            var connection = new DeviceConnection { EndPoint = endPoint };
            try
            {
                await connection._client.ConnectAsync((IPEndPoint)endPoint, cancellationToken).ConfigureAwait(false);
                var stream = connection._client.GetStream();
                connection._reader = new StreamReader(stream, Encoding.ASCII);
                connection._writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                if (keyProvider != null)
                {
                    await connection.AuthenticateAsync(keyProvider, cancellationToken).ConfigureAwait(false);
                }
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens a session: connects, authenticates where needed, and sends the request that
        /// starts the session's mode, if any.
        /// </summary>
        public static async Task<IClientSession<T>> OpenSessionAsync<T>(EndPoint endPoint, IDeviceCommunicationKeyProvider? keyProvider, string? mode, Func<DeviceConnection, T> createClient, CancellationToken cancellationToken)
        {
            var connection = await OpenAsync(endPoint, keyProvider, cancellationToken).ConfigureAwait(false);
            try
            {
                if (mode != null)
                {
                    await connection.RequestAsync(mode, cancellationToken).ConfigureAwait(false);
                }
                return new ClientSession<T>(connection, createClient(connection));
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public async Task<string> RequestAsync(string request, CancellationToken cancellationToken)
        {
            await WriteLineAsync(request, cancellationToken).ConfigureAwait(false);
            return await ReadAnswerAsync(cancellationToken).ConfigureAwait(false);
        }

        public Task WriteLineAsync(string line, CancellationToken cancellationToken)
        {
            return _writer!.WriteLineAsync(line.AsMemory(), cancellationToken);
        }

        public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
        {
            return await _reader!.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the next line and returns what follows "OK"; "ERR" and a closed connection throw.
        /// </summary>
        public async Task<string> ReadAnswerAsync(CancellationToken cancellationToken)
        {
            return CheckAnswer(await ReadLineAsync(cancellationToken).ConfigureAwait(false));
        }

        public string CheckAnswer(string? line)
        {
            if (line == null)
                throw new IOException($"The AMC at {EndPoint} closed the connection");
            if (line.StartsWith("ERR", StringComparison.Ordinal))
                throw new InvalidOperationException($"The AMC at {EndPoint} refused the request: {line[3..].Trim()}");
            if (!line.StartsWith("OK", StringComparison.Ordinal))
                throw new InvalidDataException($"Unexpected answer from the AMC at {EndPoint}: '{line}'");
            return line[2..].Trim();
        }

        private async Task AuthenticateAsync(IDeviceCommunicationKeyProvider keyProvider, CancellationToken cancellationToken)
        {
            // "OK <smartsec 0|1> <PROVISION|CUSTOM> <nonce>"
            var hello = (await RequestAsync("HELLO", cancellationToken).ConfigureAwait(false)).Split(' ');
            if (hello[0] != "1")
                return;

            var nonce = Convert.FromHexString(hello[2]);
            byte[]?[] keys;
            if (hello[1] == "PROVISION")
            {
                var (key, provisioningKey) = await keyProvider.GetProvisionKeyAsync(EndPoint, cancellationToken).ConfigureAwait(false);
                keys = new[] { provisioningKey ? BuiltInProvisioningKey : key };
            }
            else
            {
                var (current, previous) = await keyProvider.GetCustomKeyAsync(EndPoint, cancellationToken).ConfigureAwait(false);
                keys = new[] { current, previous };
            }

            foreach (var key in keys)
            {
                if (key == null || key.Length == 0)
                    continue;

                await WriteLineAsync("AUTH " + Convert.ToHexString(HMACSHA256.HashData(key, nonce)), cancellationToken).ConfigureAwait(false);
                var answer = await ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (answer != null && answer.StartsWith("OK", StringComparison.Ordinal))
                    return;
            }

            throw new AuthenticationException($"The AMC at {EndPoint} refused the communication key");
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
