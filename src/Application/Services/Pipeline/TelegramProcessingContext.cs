/*
 * Per-AMC state shared by the actions of a pipeline: the endpoint, the current configuration, a
 * sender looked up on demand, and the abort flag that actions set to stop the rest of the pipeline
 * for the current telegram.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Application.Services.TelegramDispatcher;
using Ixdalin.AmcGateway.Models;

namespace Ixdalin.AmcGateway.Application.Services.Pipeline
{
    internal sealed class TelegramProcessingContext
    {
        private readonly Func<ITelegramSender> _senderCallback;

        public AmcEndpoint Endpoint { get; }

        public AmcConfiguration Configuration { get; private set; }

        /// <summary>
        /// The callback runs on each access, so actions get whatever sender it returns at that
        /// moment rather than one fixed at construction.
        /// </summary>
        public ITelegramSender Sender => _senderCallback();

        public TelegramProcessingContext(AmcEndpoint endpoint, AmcConfiguration config, Func<ITelegramSender> senderCallback)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            Configuration = config ?? throw new ArgumentNullException(nameof(config));
            _senderCallback = senderCallback ?? throw new ArgumentNullException(nameof(senderCallback));
            DoAbort = false;
        }

        public bool DoAbort { get; set; }

        public Task ApplyConfigurationAsync(AmcConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            
            // Replaces the configuration in place, so actions that read Configuration afterwards
            // see the new one.
            Configuration = config;

            return Task.CompletedTask;
        }
    }
}
