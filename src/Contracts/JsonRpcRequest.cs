using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Ixdalin.AmcGateway.Contracts
{
    /// <summary>
    /// Represents the JSON Common RPC request message
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class JsonRpcRequest
    {
        /// <inheritdoc />
        public string JsonRPC => "2.0";

        /// <summary>
        /// Gets or sets the request ID
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string? Id { get; set; }

        /// <summary>
        /// Gets or sets the method name
        /// </summary>
        [JsonProperty("method", Required = Required.Always)]
        public string? Method { get; set; }

        /// <summary>
        /// Gets or sets the metod parameters (optional)
        /// </summary>
        [JsonProperty("params")]
        public object? Params { get; set; }

        /// <inheritdoc />
        public override string ToString() => JsonConvert.SerializeObject(this, Formatting.None);
    }
}
