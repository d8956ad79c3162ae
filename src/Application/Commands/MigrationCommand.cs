using System;
using System.IO;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Commands
{
    /// <summary>
    /// Holds the target controller, a master key and a firmware stream; it does not copy them.
    /// </summary>
    internal sealed class MigrationCommand : IAppCommand
    {
        public MigrationCommand(AmcEndpoint endpoint, byte[] masterKey, Stream firmware)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            MasterKey = masterKey ?? throw new ArgumentNullException(nameof(masterKey));
            Firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
        }

        /// <summary>
        /// Gets the identification of the AMC
        /// </summary>
        public AmcEndpoint Endpoint { get; }

        /// <summary>
        /// Gets the assigned master key (32 bytes)
        /// </summary>
        public byte[] MasterKey { get; }

        /// <summary>
        /// Gets the firmware stream containing the firmware to push to the AMC 
        /// </summary>
        public Stream Firmware { get; }


        #region Overrides of Object

        /// <inheritdoc />
        public override string ToString()
        {
            // The key and firmware are kept out of the text so they never reach logs.
            return $"MigrationCommand(endpoint={Endpoint}, master-key=…, firmware=…)";
        }

        #endregion
    }
}
