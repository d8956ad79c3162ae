// Stand-in for an AMC device, which is not rebuilt: it keeps its firmware and bootloader versions
// and its key, and answers one text line per request over TCP (README.md gives the protocol).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AmcDevice
{
    public sealed class Device : IDisposable
    {
        // Firmware from this major version on supports SmartSec; firmware above the bootloader
        // boundary needs a bootloader at least that high.
        private const int SmartSecFirmware = 50;
        private const int BootloaderBoundary = 49;
        private static readonly byte[] BuiltInProvisioningKey = SHA256.HashData(Encoding.ASCII.GetBytes("AMC built-in provisioning key"));

        private readonly object _lock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener? _listener;
        private byte[]? _customKey;
        private int _secureSessions;

        public Device(int firmwareVersion, int bootloaderVersion, bool bootloaderHidden = false)
        {
            FirmwareVersion = firmwareVersion;
            BootloaderVersion = bootloaderVersion;
            BootloaderReported = !bootloaderHidden;
        }

        public int Port { get; private set; }

        public int FirmwareVersion { get; private set; }

        public int BootloaderVersion { get; private set; }

        /// <summary>
        /// False until a cold start when the device started with its bootloader version hidden.
        /// </summary>
        public bool BootloaderReported { get; private set; }

        public bool SupportsSmartSec => FirmwareVersion >= SmartSecFirmware;

        public bool IsHscSessionActive
        {
            get { lock (_lock) return _secureSessions > 0; }
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one, which Port then tells.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync(_listener);
        }

        public void Dispose()
        {
            _listener?.Stop();
            lock (_lock)
            {
                _clients.ForEach(c => c.Dispose());
            }
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    lock (_lock) _clients.Add(client);
                    _ = ServeAsync(client);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // stopped
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var session = new Session();
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // A transparent session echoes every packet back.
                    if (session.Mode != null)
                    {
                        if (line.StartsWith("PKT ", StringComparison.Ordinal))
                            await writer.WriteLineAsync(line).ConfigureAwait(false);
                        continue;
                    }

                    foreach (var answer in Handle(session, line))
                        await writer.WriteLineAsync(answer).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // the connection was closed
            }
            finally
            {
                lock (_lock)
                {
                    if (session.Mode == "SECURE")
                        _secureSessions--;
                    _clients.Remove(client);
                }
                client.Dispose();
            }
        }

        private IEnumerable<string> Handle(Session session, string line)
        {
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line[..space];
            var argument = space < 0 ? "" : line[(space + 1)..];
            try
            {
                lock (_lock)
                {
                    return Execute(session, command, argument);
                }
            }
            catch (FormatException)
            {
                return Error("malformed request");
            }
        }

        private IEnumerable<string> Execute(Session session, string command, string argument)
        {
            switch (command)
            {
                case "HELLO":
                    // "OK <smartsec 0|1> <PROVISION|CUSTOM> <nonce>"
                    session.Nonce = RandomNumberGenerator.GetBytes(16);
                    return Ok($"{Flag(SupportsSmartSec)} {(_customKey == null ? "PROVISION" : "CUSTOM")} {Convert.ToHexString(session.Nonce)}");
                case "CAPS":
                    return Ok($"{Flag(SupportsSmartSec)} {Flag(_secureSessions > 0)}");
                case "AUTH":
                    if (!SupportsSmartSec)
                        return Error("SmartSec not supported");
                    if (session.Nonce == null)
                        return Error("HELLO first");
                    // The client proves its key with an HMAC of the nonce.
                    var expected = HMACSHA256.HashData(_customKey ?? BuiltInProvisioningKey, session.Nonce);
                    session.Authenticated = CryptographicOperations.FixedTimeEquals(Convert.FromHexString(argument), expected);
                    return session.Authenticated ? Ok() : Error("key refused");
            }

            // Key management and secure sessions need SmartSec and the key the device holds.
            if (command is "KEYMGMT" or "SETKEY" or "SECURE")
            {
                if (!SupportsSmartSec)
                    return Error("SmartSec not supported");
                if (!session.Authenticated)
                    return Error("authentication required");
            }

            switch (command)
            {
                case "VERSION":
                    return Ok($"{FirmwareVersion} {(BootloaderReported ? BootloaderVersion.ToString(CultureInfo.InvariantCulture) : "-")}");
                case "COLDSTART":
                    BootloaderReported = true;
                    return Ok();
                case "UPLOAD":
                    return Upload(Convert.FromBase64String(argument));
                case "KEYMGMT":
                    return Ok();
                case "SETKEY":
                    _customKey = Convert.FromHexString(argument);
                    return Ok();
                case "CLASSIC":
                    session.Mode = command;
                    return Ok();
                case "SECURE":
                    session.Mode = command;
                    _secureSessions++;
                    return Ok();
                default:
                    return Error("unknown command");
            }
        }

        // An image is a header line "AMCIMG <FW|BL> <major> <payload length>" and the payload.
        private IEnumerable<string> Upload(byte[] image)
        {
            var newLine = Array.IndexOf(image, (byte)'\n');
            var header = newLine < 0 ? Array.Empty<string>() : Encoding.ASCII.GetString(image, 0, newLine).Split(' ');
            if (header.Length != 4 || header[0] != "AMCIMG" || header[1] is not ("FW" or "BL")
                || !int.TryParse(header[2], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                || !int.TryParse(header[3], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length != image.Length - newLine - 1)
                return Error("image is not valid");

            var isFirmware = header[1] == "FW";
            if (isFirmware && major > BootloaderBoundary && BootloaderVersion < BootloaderBoundary)
                return Error($"firmware {major} needs bootloader {BootloaderBoundary} or later");

            var answers = new List<string>();
            for (var part = 1; part <= 4; part++)
                answers.Add("PROGRESS Transfer " + (part / 4.0).ToString(CultureInfo.InvariantCulture));
            answers.Add("PROGRESS Install NaN");

            if (isFirmware)
                FirmwareVersion = major;
            else
                BootloaderVersion = major;
            answers.Add("OK");
            return answers;
        }

        private static string Flag(bool value) => value ? "1" : "0";

        private static string[] Ok(string answer = "") => new[] { ("OK " + answer).TrimEnd() };

        private static string[] Error(string message) => new[] { "ERR " + message };

        private sealed class Session
        {
            public byte[]? Nonce { get; set; }

            public bool Authenticated { get; set; }

            // CLASSIC or SECURE once the session is transparent
            public string? Mode { get; set; }
        }
    }
}
