using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Ixdalin.AmcGateway.Contracts
{
    /// <summary>
    /// Represents the JSON Common RPC response message
    /// </summary>
    [ExcludeFromCodeCoverage]
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class JsonRpcResponse
    {
        /// <inheritdoc />
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "jsonrpc")]
        public string JsonRpc => "2.0";

        /// <summary>
        /// Gets the result of the command (exclusive with <see cref="Error"/>)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "result")]
        public object? Result { get; }

        /// <summary>
        /// Gets the error details (exclusive with <see cref="Result"/>)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "error")]
        public JsonRpcException? Error { get; }

        /// <summary>
        /// Gets the ID of the request
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonRpcResponse"/> class.
        /// </summary>
        /// <param name="id">The matching request ID</param>
        /// <param name="result">The result</param>
        /// <param name="exception">The exception</param>
        public JsonRpcResponse(string id, object? result, JsonRpcException? exception = null)
        {
            // Result and Error are left out of the JSON when null, but Id is always written, as
            // null if missing.
            Id = id;
            Result = result;
            Error = exception;
        }

        /// <inheritdoc />
        public override string ToString() => JsonConvert.SerializeObject(this, Formatting.None);

        /// <summary>
        /// Builds the exception response
        /// </summary>
        /// <param name="requestId">The request id</param>
        /// <param name="code">The error code</param>
        /// <param name="exception">The exception</param>
        /// <returns>The <see cref="JsonRpcResponse"/> object</returns>
        public static JsonRpcResponse BuildExceptionResponse(string? requestId, JsonErrorCodes code, Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // Only the exception message is sent to the client; the stack trace and inner
            // exceptions stay in the log.
            return new JsonRpcResponse(requestId, null, new JsonRpcException((int)code, exception.Message));
        }

        /// <summary>
        /// Builds the failure response
        /// </summary>
        /// <param name="requestId">The request id</param>
        /// <param name="code">The failure code</param>
        /// <param name="message">The failure message</param>
        /// <returns>The <see cref="JsonRpcResponse"/> object</returns>
        public static JsonRpcResponse BuildFailureResponse(string? requestId, JsonErrorCodes code, string message)
        {
            // Unlike the other builders, this one rejects a null request id.
            if (requestId == null)
                throw new ArgumentNullException(nameof(requestId));

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            return new JsonRpcResponse(requestId, null, new JsonRpcException((int)code, message));
        }

        /// <summary>
        /// Builds the success response.
        /// </summary>
        /// <param name="requestId">The request id</param>
        /// <param name="result">The result (optional)</param>
        /// <returns>The <see cref="JsonRpcResponse"/> object</returns>
        public static JsonRpcResponse BuildSuccessResponse(string? requestId, object? result = null) =>
            new JsonRpcResponse(requestId, result);
    }
}
