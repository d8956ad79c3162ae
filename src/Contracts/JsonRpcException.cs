using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Ixdalin.AmcGateway.Contracts
{
    /// <summary>
    /// Represents the JSON Common RPC error message
    /// </summary>
    [ExcludeFromCodeCoverage]
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class JsonRpcException
    {
        /// <summary>
        /// Gets the error code (optional)
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Gets the error message (optional)
        /// </summary>
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Gets the additional error data (optional)
        /// </summary>
        [JsonProperty("data")]
        public object? Data { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonRpcException"/> class.
        /// </summary>
        /// <param name="code">The error code</param>
        /// <param name="message">The error message</param>
        /// <param name="data">The additional data (optional)</param>
        public JsonRpcException(int code, string message, object? data = null)
        {
            // A message is mandatory; an empty string throws just as null does.
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            Code = code;
            Message = message;
            // Data may be null and is then serialized as null, because no null handling is set on
            // it.
            Data = data;
        }
    }
}
