/*
 * Turns a pipe line into log text by copying the span to a string and cutting it to the configured
 * length.
 */
using System;
using Ixdalin.AmcGateway.Configuration;
using Ixdalin.AmcGateway.Extensions;
using Microsoft.Extensions.Options;

namespace Ixdalin.AmcGateway.Application.Services.Logging
{
    /// <summary>
    /// Shows a pipe line in the main log, cut after TruncateAmcTelegramsAfter characters.
    /// </summary>
    internal sealed class TelegramFormatter : ITelegramFormatter
    {
        private readonly IOptions<AmcLoggingOptions> _options;

        public TelegramFormatter(IOptions<AmcLoggingOptions> options)
        {
            // A null options object fails here, at construction, so FormatTelegram never has to
            // check for it.
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <inheritdoc />
        public string FormatTelegram(ReadOnlySpan<char> telegram)
        {
            // The limit is read from the options on each call rather than being kept from the
            // constructor.
            return telegram.ToString().Left(_options.Value.TruncateAmcTelegramsAfter);
        }
    }
}
