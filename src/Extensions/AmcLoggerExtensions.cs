/*
 * Adapts gateway logging calls to IAmcLogger by taking the device's DNS endpoint from a
 * TelegramProcessingContext or a Telegram and forwarding it with a direction. The three
 * LogTelegram overloads form a chain. The context overload feeds the endpoint-and-telegram
 * overload, which feeds the endpoint, direction and raw-bytes overload. That last overload decodes
 * the payload to a string before calling the logger. The Debug, Information, Warning and Error
 * helpers pass the format string and arguments on unchanged, together with the context's endpoint.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Text;

using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;

namespace Ixdalin.AmcGateway.Extensions
{
    internal static class AmcLoggerExtensions
    {
        public static void LogTelegram(this IAmcLogger logger, TelegramProcessingContext context, Telegram tele)
        {
            // A context without an Endpoint is not rejected here; the null endpoint is passed on
            // and the next overload throws ArgumentNullException for endpoint.
            if (context == null) throw new ArgumentNullException(nameof(context));

            LogTelegram(logger, context?.Endpoint?.DnsEndPoint, tele);
        }

        public static void LogTelegram(
            this IAmcLogger logger,
            DnsEndPoint endpoint,
            Telegram tele)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (tele == null) throw new ArgumentNullException(nameof(tele));

            // Splits the telegram into direction and payload so the byte-level overload does the
            // decoding in one place.
            LogTelegram(logger, endpoint, tele.Direction, tele.Payload);
        }

        public static void LogTelegram(
            this IAmcLogger logger,
            DnsEndPoint endpoint,
            Direction direction,
            ImmutableArray<byte> tele)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));

            // Encoding.ASCII replaces every byte above 0x7F with '?', so non-ASCII payload bytes
            // are not logged verbatim.
            string telegramPayload = Encoding.ASCII.GetString(tele.ToArray());
            logger.LogTelegram(endpoint, direction, telegramPayload);
        }

        public static void LogDebug(
            this IAmcLogger logger,
            TelegramProcessingContext context,
            Direction direction,
            string format, params object[] parameters)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // Endpoint may be null here, because nothing in this helper or its siblings rejects
            // it, so the logger can receive a null endpoint.
            logger.LogDebug(context.Endpoint?.DnsEndPoint, direction, format, parameters);
        }

        public static void LogInformation(
            this IAmcLogger logger,
            TelegramProcessingContext context,
            Direction direction,
            string format, params object[] parameters)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (context == null) throw new ArgumentNullException(nameof(context));

            logger.LogInformation(context.Endpoint?.DnsEndPoint, direction, format, parameters);
        }

        public static void LogWarning(
            this IAmcLogger logger,
            TelegramProcessingContext context,
            Direction direction,
            string format, params object[] parameters)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (context == null) throw new ArgumentNullException(nameof(context));

            logger.LogWarning(context.Endpoint?.DnsEndPoint, direction, format, parameters);
        }

        public static void LogError(
            this IAmcLogger logger,
            TelegramProcessingContext context,
            Direction direction,
            Exception exc,
            string format, params object[] parameters)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // The exception is forwarded as given, with no null check, unlike logger and context.
            logger.LogError(context.Endpoint?.DnsEndPoint, direction, exc, format, parameters);
        }
    }
}
