// Stand-in for the firmware management part of the device maker's library, which can't be had:
// reads firmware images (format in README.md) and uploads them to the AMC device stand-in.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement
{
    public sealed class ComponentVersion
    {
        public ComponentVersion(int majorVersion) => MajorVersion = majorVersion;

        public int MajorVersion { get; }

        public override string ToString() => MajorVersion.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What a device reports; BootloaderVersion is null while the device doesn't report it.
    /// </summary>
    public sealed class AmcFirmwareVersion
    {
        public AmcFirmwareVersion(ComponentVersion firmwareVersion, ComponentVersion? bootloaderVersion)
        {
            FirmwareVersion = firmwareVersion;
            BootloaderVersion = bootloaderVersion;
        }

        public ComponentVersion FirmwareVersion { get; }

        public ComponentVersion? BootloaderVersion { get; }
    }

    public sealed class FirmwareMetadata
    {
        public FirmwareMetadata(ComponentVersion firmwareVersion) => FirmwareVersion = firmwareVersion;

        public ComponentVersion FirmwareVersion { get; }
    }

    /// <summary>
    /// A firmware or bootloader image: a header line "AMCIMG &lt;FW|BL&gt; &lt;major&gt; &lt;payload length&gt;",
    /// then the payload.
    /// </summary>
    public sealed class Firmware
    {
        /// <summary>
        /// Reads the image from the stream's position to its end; a seekable stream is left
        /// where it was, so it can be read again.
        /// </summary>
        public Firmware(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            var start = stream.CanSeek ? stream.Position : 0;
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Image = copy.ToArray();
            }
            if (stream.CanSeek)
            {
                stream.Position = start;
            }

            var newLine = Array.IndexOf(Image, (byte)'\n');
            var header = Encoding.ASCII.GetString(Image, 0, Math.Max(newLine, 0)).Split(' ');
            if (newLine < 0 || header.Length != 4 || header[0] != "AMCIMG" || !int.TryParse(header[2], NumberStyles.None, CultureInfo.InvariantCulture, out var major))
                throw new InvalidDataException("The stream holds no firmware image");

            Metadata = new FirmwareMetadata(new ComponentVersion(major));
        }

        public FirmwareMetadata Metadata { get; }

        internal byte[] Image { get; }
    }

    public enum FirmwareDownloadStage
    {
        Transfer,
        Install,
    }

    public sealed class FirmwareDownloadProgress
    {
        public FirmwareDownloadProgress(FirmwareDownloadStage stage, double progress)
        {
            Stage = stage;
            Progress = progress;
        }

        public FirmwareDownloadStage Stage { get; }

        /// <summary>
        /// Fraction done, from 0 to 1, or NaN where the stage has no measure.
        /// </summary>
        public double Progress { get; }
    }

    public interface IFirmwareClient
    {
        Task<AmcFirmwareVersion> GetCurrentFirmwareVersionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Uploads the image, which the device takes as its new firmware or bootloader.
        /// </summary>
        Task UploadFirmwareAsync(Firmware firmware, IProgress<FirmwareDownloadProgress>? progress, CancellationToken cancellationToken = default);
    }

    public interface IFirmwareClientFactory
    {
        Task<IClientSession<IFirmwareClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default);
    }

    public sealed class FirmwareClientFactory : IFirmwareClientFactory
    {
        private readonly IDeviceCommunicationKeyProvider _keyProvider;

        public FirmwareClientFactory(IDeviceCommunicationKeyProvider keyProvider)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        public Task<IClientSession<IFirmwareClient>> CreateClientSessionAsync(EndPoint endPoint, CancellationToken cancellationToken = default)
        {
            return DeviceConnection.OpenSessionAsync<IFirmwareClient>(endPoint, _keyProvider, null, c => new FirmwareClient(c), cancellationToken);
        }
    }

    internal sealed class FirmwareClient : IFirmwareClient
    {
        private readonly DeviceConnection _connection;

        public FirmwareClient(DeviceConnection connection) => _connection = connection;

        public async Task<AmcFirmwareVersion> GetCurrentFirmwareVersionAsync(CancellationToken cancellationToken = default)
        {
            // "OK <firmware major> <bootloader major or ->"
            var answer = (await _connection.RequestAsync("VERSION", cancellationToken).ConfigureAwait(false)).Split(' ');
            var bootloader = answer[1] == "-" ? null : new ComponentVersion(int.Parse(answer[1], CultureInfo.InvariantCulture));
            return new AmcFirmwareVersion(new ComponentVersion(int.Parse(answer[0], CultureInfo.InvariantCulture)), bootloader);
        }

        public async Task UploadFirmwareAsync(Firmware firmware, IProgress<FirmwareDownloadProgress>? progress, CancellationToken cancellationToken = default)
        {
            if (firmware == null) throw new ArgumentNullException(nameof(firmware));

            await _connection.WriteLineAsync("UPLOAD " + Convert.ToBase64String(firmware.Image), cancellationToken).ConfigureAwait(false);

            // "PROGRESS <stage> <fraction or NaN>" lines until the final answer
            while (true)
            {
                var line = await _connection.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line == null || !line.StartsWith("PROGRESS ", StringComparison.Ordinal))
                {
                    _connection.CheckAnswer(line);
                    return;
                }

                var parts = line.Split(' ');
                progress?.Report(new FirmwareDownloadProgress(
                    Enum.Parse<FirmwareDownloadStage>(parts[1]),
                    double.Parse(parts[2], CultureInfo.InvariantCulture)));
            }
        }
    }
}
