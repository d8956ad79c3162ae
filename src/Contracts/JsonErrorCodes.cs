namespace Ixdalin.AmcGateway.Contracts
{
	/// <summary>
	/// Negative error codes: -32700 for format errors, -32601 for an unknown method, -32500 for
	/// application errors.
	/// </summary>
	public enum JsonErrorCodes
	{
		/// <summary>
		/// Invalid JSON was received by the server.
		/// An error occurred on the server while parsing the JSON text.
		/// </summary>
		FormatError = -32700,

		/// <summary>
		/// The method does not exist / is not available.
		/// </summary>
		MethodNotFound = -32601,

		/// <summary>
		/// Server error (-32500). Application error.
		/// </summary>
		ApplicationError = -32500,
	}
}
