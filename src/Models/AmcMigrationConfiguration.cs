/*
 * Holds the decoded master key and firmware stream for a migration. Both are required and are
 * stored as given, not copied.
 */
using System;
using System.IO;

namespace Ixdalin.AmcGateway.Models
{
    internal sealed class AmcMigrationConfiguration
    {
        public AmcMigrationConfiguration(byte[] masterKey, Stream firmware)
        {
            MasterKey = masterKey ?? throw new ArgumentNullException(nameof(masterKey));
            Firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
        }

        public byte[] MasterKey { get; }

        public Stream Firmware { get; }
    }
}
