/*
 * Resolves a DnsEndPoint to an IPv4 IPEndPoint and keeps resolved addresses in a per-host cache
 * that expires after a fixed age, one minute by default. A lookup first checks the cache. It then
 * treats a host that parses as an IP literal as already resolved, and only after that asks the
 * injected IDns. The port is never cached: each result pairs the cached address with the port of
 * the current request. Dns adapts System.Net.Dns to IDns for the public constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.AmcGateway.Helper;
using Microsoft.Extensions.Logging;

namespace Ixdalin.AmcGateway.Application.Services.NameResolver
{
    internal sealed class CachingNameResolverService : INameResolverService
    {
        /// <summary>
        /// One cache entry: the address a host resolved to and the monotonic time after which the
        /// entry is no longer served.
        /// </summary>
        private sealed class CachedName
        {
            public CachedName(string host, IPAddress ipAddress, MonotonicTimeStamp expirationTime)
            {
                Host = host;
                IPAddress = ipAddress;
                ExpirationTime = expirationTime;
            }

            public string Host { get; }

            public IPAddress IPAddress { get; }

            public MonotonicTimeStamp ExpirationTime { get; }
        }

        private static readonly TimeSpan MaxCacheAge = TimeSpan.FromMinutes(1.0);
        private static readonly IDns FrameworkDns = new Dns();
        
        /// <summary>
        /// Keyed by the host string as given, so the same host on different ports shares one entry.
        /// Failed lookups never add an entry, so they are retried on every call.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedName> _cache = new ConcurrentDictionary<string, CachedName>();
        private readonly IDns _dns;
        private readonly TimeSpan _maxCacheAge;
        private readonly ILogger<CachingNameResolverService> _logger;

        public CachingNameResolverService(ILogger<CachingNameResolverService> logger)
            : this(logger, FrameworkDns, MaxCacheAge)
        {
        }

        /// <summary>
        /// Lets a different IDns and cache age be supplied; the public constructor passes the
        /// framework wrapper and one minute.
        /// </summary>
        internal CachingNameResolverService(ILogger<CachingNameResolverService> logger, IDns dns, TimeSpan maxCacheAge)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dns = dns ?? throw new ArgumentNullException(nameof(dns));
            _maxCacheAge = maxCacheAge;
        }

        public async Task<IPEndPoint> ResolveAsync(DnsEndPoint dnsEndpoint, CancellationToken cancellationToken = default)
        {
            if (dnsEndpoint == null)
            {
                throw new ArgumentNullException(nameof(dnsEndpoint));
            }

            if (_cache.TryGetValue(dnsEndpoint.Host, out CachedName? cachedName))
            {
                // The entry is still served when now equals its expiration time. For example, an
                // address resolved at T with the one-minute default is used through T+1 min and
                // re-resolved after that.
                if (MonotonicTimeStamp.Now() <= cachedName.ExpirationTime)
                {
                    return new IPEndPoint(cachedName.IPAddress, dnsEndpoint.Port);
                }
            }

            // IP literals skip DNS and are stored with MonotonicTimeStamp.Infinite instead of now
            // plus the max age. TryAdd leaves any entry already stored for the host in place.
            if (IPAddress.TryParse(dnsEndpoint.Host, out IPAddress? ipAddress))
            {
                _cache.TryAdd(dnsEndpoint.Host, new CachedName(dnsEndpoint.Host, ipAddress, MonotonicTimeStamp.Infinite));
                return new IPEndPoint(ipAddress, dnsEndpoint.Port);
            }

            _logger.LogInformation("Trying to resolve '{Host}'...", dnsEndpoint.Host);

			IPAddress[] addresses;
			try
			{
				addresses = await _dns.GetHostAddressesAsync(dnsEndpoint.Host);
			}
			catch (Exception ex)
			{
                _logger.LogWarning(ex, "Failed to resolve '{Host}'", dnsEndpoint.Host);
                throw new InvalidOperationException($"Failed to resolve host '{dnsEndpoint.Host}'", ex);
			}

			if (addresses.Length == 0)
            {
                _logger.LogWarning("Cannot resolve '{Host}': host unknown", dnsEndpoint.Host);
                throw new InvalidOperationException($"Failed to resolve host '{dnsEndpoint.Host}'");
            }

            // Only IPv4 addresses are accepted. The first one in the order DNS returned is used,
            // and a host with only IPv6 addresses fails.
            ipAddress = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipAddress == null)
            {
                _logger.LogWarning("Cannot resolve '{Host}': no IPv4 address known for host", dnsEndpoint.Host);
                throw new InvalidOperationException($"Failed to resolve host '{dnsEndpoint.Host}'");
            }

            // The indexer overwrites an expired entry for the host. If two calls miss at the same
            // time, both query DNS and the later write stays.
            _cache[dnsEndpoint.Host] = new CachedName(dnsEndpoint.Host, ipAddress, MonotonicTimeStamp.Now().Add(_maxCacheAge));
            _logger.LogInformation("Resolved '{HostName}' to IP '{IP}", dnsEndpoint.Host, ipAddress);

            return new IPEndPoint(ipAddress, dnsEndpoint.Port);
        }
    }

    internal sealed class Dns : IDns
    {
        // Only here to test better and to prevent always using the framework's DNS resolver
        public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress)
        {
            // Delegates directly to the framework resolver, which accepts either a host name or an
            // address string.
            return System.Net.Dns.GetHostAddressesAsync(hostNameOrAddress);
        }
    }
}
