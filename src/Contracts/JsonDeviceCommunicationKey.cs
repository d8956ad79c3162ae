using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Ixdalin.AmcGateway.Contracts
{
    /// <summary>
    /// Represents the device communication key information send to the AMC
    /// </summary>
    [ExcludeFromCodeCoverage]
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class JsonDeviceCommunicationKey
    {
        /// <inheritdoc />
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "jsonrpc")]
        public string JsonRpc => "2.0";

        /// <summary>
        /// Gets the type of key.
        /// 0 - No encryption
        /// 1 - Provisioning Key
        /// 2 - Individual Key
        /// </summary>
        [JsonProperty("devicecommunicationkeytype", Required = Required.Always)]
        public int DeviceCommunicationKeyType { get; }

        /// <summary>
        /// Gets the actual key (hex string)
        /// </summary>
        [JsonProperty("devicecommunicationkey", Required = Required.Always)]
        public string DeviceCommunicationKey { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDeviceCommunicationKey"/> class.
        /// </summary>
        /// <param name="deviceCommunicationKeyType">The communication key type</param>
        /// <param name="deviceCommunicationKey">The communication key</param>
        public JsonDeviceCommunicationKey(int deviceCommunicationKeyType, string deviceCommunicationKey)
        {
            // An empty key is rejected as well as a null one, with the same exception type.
            if (string.IsNullOrEmpty(deviceCommunicationKey))
                throw new ArgumentNullException(nameof(deviceCommunicationKey));

            // Type values are 0 none, 1 provisioning, 2 individual, as listed on the property.
            DeviceCommunicationKeyType = deviceCommunicationKeyType;
            DeviceCommunicationKey = deviceCommunicationKey;
        }

        /// <inheritdoc />
        public override string ToString() => JsonConvert.SerializeObject(this, Formatting.None);
    }
}
