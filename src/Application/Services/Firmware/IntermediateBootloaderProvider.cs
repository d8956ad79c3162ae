using System;
using System.IO;

namespace Ixdalin.AmcGateway.Application.Services.Firmware
{
    /// <summary>
    /// Opens the intermediate bootloader image (major version 49) that ships beside the program.
    /// </summary>
    internal sealed class IntermediateBootloaderProvider : IIntermediateBootloaderProvider
    {
        private static readonly string BootloaderPath = Path.Combine(AppContext.BaseDirectory, "Firmware", "IntermediateBootloader.img");

        /// <inheritdoc />
        public Stream GetBootloaderStream()
        {
            return File.OpenRead(BootloaderPath);
        }
    }
}
