using System;
using System.Collections.Immutable;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Application.Services.MessageBuilder
{
    /// <summary>
    /// A TeleExchange line is the AMC id, a colon and the payload in Base64, e.g. "amc-1:AQIDBA==".
    /// </summary>
    internal sealed class TelegramBuilder : ITelegramBuilder
    {
        private const char Separator = ':';

        /// <inheritdoc />
        public string Build(Telegram tele)
        {
            if (tele == null)
                throw new ArgumentNullException(nameof(tele));

            return tele.AmcId + Separator + Convert.ToBase64String(tele.Payload.AsSpan());
        }

        /// <inheritdoc />
        public Telegram Parse(string line, Direction direction)
        {
            if (line == null)
                throw new ArgumentNullException(nameof(line));

            // Base64 holds no colon, so the id ends at the last one and may hold colons itself.
            var index = line.LastIndexOf(Separator);
            if (index < 1)
                throw new FormatException("A telegram line has the form '<AMC id>:<Base64 payload>'");

            var payload = Convert.FromBase64String(line[(index + 1)..]);
            return new Telegram(line[..index], payload.ToImmutableArray(), direction);
        }
    }
}
