/*
 * Formats a telegram, given as a span of characters, into a string.
 */
using System;

namespace Ixdalin.AmcGateway.Application.Services.Logging
{
	public interface ITelegramFormatter
	{
		string FormatTelegram(ReadOnlySpan<char> telegram);
	}
}
