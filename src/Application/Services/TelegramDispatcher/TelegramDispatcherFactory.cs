/*
 * Chooses the telegram dispatcher for a connection. When smartSecureEnabled is true it returns a
 * secure dispatcher from its delegate, otherwise a pass-through one, and it logs which kind it
 * creates. Each call invokes the chosen delegate once, and the factory calls nothing else on the
 * dispatcher.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.TelegramDispatcher
{
    [ExcludeFromCodeCoverage]
    internal class TelegramDispatcherFactory : ITelegramDispatcherFactory
    {
        /// <summary>
        /// Both delegates are required at construction, even though each call uses only one of
        /// them.
        /// </summary>
        private readonly Func<PassThroughTelegramDispatcherService> _passThroughFactory;
        private readonly Func<SecureTelegramDispatcherService> _secureFactory;

        private readonly ILogger<TelegramDispatcherFactory> _logger;

        public TelegramDispatcherFactory(ILogger<TelegramDispatcherFactory> logger, Func<PassThroughTelegramDispatcherService> passThroughFactory, Func<SecureTelegramDispatcherService> secureFactory)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _passThroughFactory = passThroughFactory ?? throw new ArgumentNullException(nameof(passThroughFactory));
            _secureFactory = secureFactory ?? throw new ArgumentNullException(nameof(secureFactory));
        }

        public ITelegramDispatcherService CreateDispatcher(bool smartSecureEnabled)
        {
            if (smartSecureEnabled)
            {
                _logger.LogInformation("Creating secure telegram dispatcher");
                return _secureFactory();
            }
            _logger.LogInformation("Creating pass-through telegram dispatcher");
            return _passThroughFactory();
        }
    }
}
