/*
 * Small string helpers: wrapping text in a SecureString and taking a length-bounded prefix.
 */
using System;
using System.Net;
using System.Security;

namespace Ixdalin.AmcGateway.Extensions
{
	internal static class StringExtensions
	{
		public static SecureString? ToSecureString(this string? str)
		{
			if (!string.IsNullOrEmpty(str))
			{
				// Null or empty input returns null rather than an empty SecureString.
				return new NetworkCredential(string.Empty, str).SecurePassword;
			}

			return null;
		}

		public static string Left(this string str, int len)
		{
			if (str == null)
				throw new ArgumentNullException(nameof(str));
			if (len < 1)
				throw new ArgumentOutOfRangeException(nameof(len));

			// Clamping makes lengths past the end return the whole string, so "abc".Left(5) is
			// "abc".
			len = Math.Min(len, str.Length);
			return str[..len];
		}
	}
}
