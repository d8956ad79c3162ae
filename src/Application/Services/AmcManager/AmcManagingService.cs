/*
 * Keeps the registry of AMCs: one map from id to a lazily created AmcContext and one from DNS
 * endpoint to id, both guarded by a single async lock. Adding only registers the lazy context; the
 * context is built on the first read of its Value and connected by InitializeAmcAsync, and until
 * then its pipelines are null. Updates either reapply configuration in place or remove and re-add
 * the AMC when its endpoint changed. A context that detects a stale session calls back into this
 * service, which removes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Application.Services.Pipeline;
using Ixdalin.AmcGateway.Extensions;
using Ixdalin.AmcGateway.Helper;
using Ixdalin.AmcGateway.Models;
using Ixdalin.Net.Amc.Communications;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.AmcManager
{
    internal sealed class AmcManagingService : IAmcManagingService, IAmcResolver, IDisposable
    {
        private readonly ILogger<AmcManagingService> _logger;

        /// <summary>
        /// Reverse lookup used by TryResolveAsync; each entry mirrors one in _contexts and both are
        /// changed together under _mutex.
        /// </summary>
        private readonly Dictionary<DnsEndPoint, string> _endpoints;
        /// <summary>
        /// Lazy defers calling the factory; any read of Value, including from QueryAsync or
        /// RemoveAsync, creates the context if it does not yet exist.
        /// </summary>
        private readonly Dictionary<string, Lazy<AmcContext>> _contexts;
        private readonly AsyncLock _mutex;

        private readonly Func<AmcEndpoint, AmcConfiguration, Action, AmcContext> _ctxFactory;

        public AmcManagingService(ILogger<AmcManagingService> logger,
            Func<AmcEndpoint, AmcConfiguration, Action, AmcContext> ctxFactory)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ctxFactory = ctxFactory ?? throw new ArgumentNullException(nameof(ctxFactory));

            _contexts = new Dictionary<string, Lazy<AmcContext>>();
            _endpoints = new Dictionary<DnsEndPoint, string>();
            _mutex = new AsyncLock();
        }

        /// <inheritdoc />
        public async Task<string> AddAsync(AmcEndpoint endpoint, AmcConfiguration config)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (config == null) throw new ArgumentNullException(nameof(config));

            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                // Duplicate ids are rejected here; a duplicate DNS endpoint makes the
                // Dictionary.Add below throw ArgumentException before _contexts is changed, so
                // both maps stay in step.
                if (_contexts.ContainsKey(endpoint.Id))
                {
                    throw new ArgumentException("An AMC with the given id (" + endpoint.Id + ") is already registered",
                        nameof(endpoint));
                }

                _logger.LogAmcInformation(endpoint, "Adding AMC (id {0})", endpoint.Id);

                // The stale callback starts StaleAmcDetectedAsync without awaiting it, so the
                // context's loop returns at once while removal waits for the lock separately.
                var lazyCtx = new Lazy<AmcContext>(() => _ctxFactory(endpoint, config, () =>
                {
                    StaleAmcDetectedAsync(endpoint);
                }));

                _endpoints.Add(endpoint.DnsEndPoint, endpoint.Id);
                _contexts.Add(endpoint.Id, lazyCtx);
            }

            // The id returned is the caller's own endpoint.Id; AddAsync does not generate one.
            return endpoint.Id;
        }

        /// <inheritdoc />
        public async Task InitializeAmcAsync(AmcEndpoint endpoint)
        {
            Lazy<AmcContext> ctx;
            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                if (!_contexts.TryGetValue(endpoint.Id, out ctx))
                {
                    throw new ArgumentException(
                        $"Endpoint not known ({endpoint.DnsEndPoint.Host}:{endpoint.DnsEndPoint.Port})", nameof(endpoint));
                }
            }

            // Lookup happens under the lock, but building and initializing the context run outside
            // it, so other calls are not blocked while the AMC connects.
            if (!ctx.Value.IsInitialized)
            {
                await ctx.Value.InitializeAsync().ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task UpdateAsync(AmcEndpoint endpoint, AmcConfiguration config)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (config == null) throw new ArgumentNullException(nameof(config));

            Lazy<AmcContext> ctx;
            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                if (!_contexts.TryGetValue(endpoint.Id, out ctx))
                {
                    throw new ArgumentException("AMC not known", nameof(endpoint));
                }

                // The new endpoint must not belong to another AMC, else the add below fails after
                // this one has been removed.
                if (_endpoints.TryGetValue(endpoint.DnsEndPoint, out var otherId) && otherId != endpoint.Id)
                {
                    throw new ArgumentException("Another AMC (" + otherId + ") is already registered with the given endpoint",
                        nameof(endpoint));
                }
            }


            // Example: the same id with a new port differs from the stored endpoint, so the old
            // context is disposed and a fresh one is added and initialized; the same endpoint only
            // reapplies the configuration, which reconnects just when the communication key
            // changed.
            if (!Equals(endpoint, ctx.Value.Endpoint))
            {
                var removed = await RemoveAsync(endpoint.Id).ConfigureAwait(false);
                if (!removed)
                {
                    throw new ArgumentException("AMC not known", nameof(endpoint));
                }

                await AddAsync(endpoint, config).ConfigureAwait(false);
                await InitializeAmcAsync(endpoint).ConfigureAwait(false);
            }
            else
            {
                await ctx.Value.ApplyConfigurationAsync(config).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task<bool> RemoveAsync(string amcId)
        {
            if (amcId == null) throw new ArgumentNullException(nameof(amcId));

            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                if (!_contexts.TryGetValue(amcId, out var ctx))
                {
                    return false;
                }

                _logger.LogAmcInformation(ctx.Value.Endpoint, "Removing AMC");

                // The endpoint is taken from the stored context, not from the caller, so the
                // mapping removed is the one added for this id.
                _endpoints.Remove(ctx.Value.Endpoint.DnsEndPoint);
                ctx.Value.Dispose();
                return _contexts.Remove(amcId);
            }
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<AmcEndpoint>> QueryAsync()
        {
            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                // Reading Value creates any context not yet created, but does not initialize it.
                var res = _contexts.Values.Select(x => x.Value.Endpoint).ToList();
                return new ReadOnlyCollection<AmcEndpoint>(res);
            }
        }

        /// <inheritdoc />
        public async Task<ITelegramPipeline> TryGetPipelineAsync(string amcId, Direction direction)
        {
            if (amcId == null) throw new ArgumentNullException(nameof(amcId));

            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                if (_contexts.TryGetValue(amcId, out var lazyCtx))
                {
                    // Before InitializeAmcAsync has run for this AMC the returned pipeline is
                    // null, the same value returned for an unknown id.
                    return direction == Direction.Send
                        ? lazyCtx.Value.SendingTelegramPipeline
                        : lazyCtx.Value.ReceivingTelegramPipeline;
                }

                _logger.LogWarning("The requested AMC ({0}) is not known.", amcId);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<string> TryResolveAsync(DnsEndPoint endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));

            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                return _endpoints.TryGetValue(endpoint, out var res) ? res : null;
            }
        }

        private bool _disposed;

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed) return;

            // Copies the values first, then disposes each context, which cancels its stale loop
            // and disposes its dispatcher.
            foreach (var ctx in _contexts.Values.ToList())
            {
                ctx?.Value?.Dispose();
            }

            _contexts.Clear();

            _mutex?.Dispose();

            _disposed = true;
        }


        /// <summary>
        /// Exceptions from removal are logged here because no caller awaits this task.
        /// </summary>
        private async Task StaleAmcDetectedAsync(AmcEndpoint endpoint)
        {
            _logger.LogAmcWarning(endpoint, "A stale AMC was detected");

            try
            {
                await RemoveAsync(endpoint.Id).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                _logger.LogAmcError(endpoint, exc, "Failed to remove state");
            }
        }
    }
}
