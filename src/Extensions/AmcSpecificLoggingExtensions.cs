/*
 * Wraps Microsoft.Extensions.Logging calls so that each message template starts with the AMC
 * device it concerns. Every overload checks the logger, builds the prefixed template through
 * ExpandMessage, and passes the optional exception and the arguments to the matching ILogger
 * extension.
 */
using System;

using Ixdalin.AmcGateway.Models;

using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Extensions
{
	internal static class AmcSpecificLoggingExtensions
	{
		public static void LogAmcDebug(this ILogger logger, AmcEndpoint? device, Exception? exception, string message, params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			// The device text becomes part of the template string itself, while args still fill
			// the placeholders in the original message.
			logger.LogDebug(exception, ExpandMessage(device, message), args);
		}

		public static void LogAmcDebug(this ILogger logger, AmcEndpoint? device, string message, params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogDebug(ExpandMessage(device, message), args);
		}

		public static void LogAmcInformation(this ILogger logger, AmcEndpoint? device, Exception? exception,
			string message, params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogInformation(exception, ExpandMessage(device, message), args);
		}

		public static void LogAmcInformation(this ILogger logger, AmcEndpoint? device, string message,
			params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogInformation(ExpandMessage(device, message), args);
		}

		public static void LogAmcWarning(this ILogger logger, AmcEndpoint? device, Exception? exception, string message,
			params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogWarning(exception, ExpandMessage(device, message), args);
		}

		public static void LogAmcWarning(this ILogger logger, AmcEndpoint? device, string message,
				params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogWarning(ExpandMessage(device, message), args);
		}
		public static void LogAmcError(this ILogger logger, AmcEndpoint? device, string message, params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			// This overload has no exception, so only the prefixed template and args reach
			// LogError.
			logger.LogError(ExpandMessage(device, message), args);
		}

		public static void LogAmcError(this ILogger logger, AmcEndpoint? device, Exception? exception, string message,
			params object[] args)
		{
			if (logger == null) throw new ArgumentNullException(nameof(logger));

			logger.LogError(exception, ExpandMessage(device, message), args);
		}

		/// <summary>
		/// Example: a device whose ToString gives "X" and the message "Connected {Id}" yield "AMC X
		/// - Connected {Id}". A null device, or a null ToString result, yields "AMC (invalid) -
		/// Connected {Id}".
		/// </summary>
		private static string ExpandMessage(AmcEndpoint? device, string message)
		{
			return "AMC " + (device?.ToString() ?? "(invalid)") + " - " + message;
		}
	}
}
