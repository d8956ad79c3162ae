using System.Collections.Generic;

namespace Ixdalin.AmcGateway.Configuration
{
    /// <summary>
    /// Represents the collection of device keys
    /// </summary>
    public sealed class DeviceKeyOptions : List<DeviceKeyOption>
    { }

    /// <summary>
    /// Represents an individual device communication key
    /// </summary>
    public sealed class DeviceKeyOption
    {
        /// <summary>
        /// Gets or sets the unique ID for that device key.
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// Gets or sets the Communication Key.
        /// </summary>
        public string? Key { get; set; }

        /// <summary>
        /// Gets or sets the Communication Key type.
        /// </summary>
        public int KeyType { get; set; }
    }
}
