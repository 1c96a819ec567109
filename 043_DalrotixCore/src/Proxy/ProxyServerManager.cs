using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Proxy;

namespace Dalrotix.Core.Proxy
{
    /// <summary>
    /// Owns a single local forwarding proxy. Start, update, remove and stop are serialised by one
    /// lock so only one lifecycle change runs at a time.
    /// </summary>
    public sealed class ProxyServerManager : IProxyServerManager
    {
        private readonly ILogger _logger;
        private readonly Func<IProxyServer> _proxyFactory;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private static readonly TimeSpan StopLockTimeout = TimeSpan.FromSeconds(10);
        private IProxyServer _proxyServer;
        private bool _disposed;

        /// <summary>
        /// Gets the local proxy port currently managed by this instance, or 0 if no proxy is running.
        /// </summary>
        public int LocalProxyPort => _proxyServer?.Port ?? 0;

        /// <summary>
        /// Initializes a new instance using the default <see cref="ProxyServer"/> factory.
        /// </summary>
        /// <param name="logger">The application logger.</param>
        public ProxyServerManager(ILogger logger)
            : this(logger, () => new ProxyServer(logger))
        {
        }

        /// <summary>
        /// Initializes a new instance with a custom proxy factory.
        /// </summary>
        /// <param name="logger">The application logger.</param>
        /// <param name="proxyFactory">Factory that creates a new <see cref="IProxyServer"/> instance.</param>
        public ProxyServerManager(ILogger logger, Func<IProxyServer> proxyFactory)
        {
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
            _proxyFactory = proxyFactory ?? throw new ArgumentNullException(nameof(proxyFactory));
        }

        /// <summary>
        /// Registers an externally managed proxy server instance.
        /// Only call this when the instance is already running.
        /// </summary>
        /// <param name="proxyServer">A running proxy server instance.</param>
        public void SetRunningProxy(IProxyServer proxyServer)
        {
            ArgumentNullException.ThrowIfNull(proxyServer);

            if (!proxyServer.IsRunning)
            {
                throw new InvalidOperationException("The proxy server must be running before it can be set.");
            }

            _proxyServer = proxyServer;
        }

        /// <summary>
        /// Validates the upstream proxy and applies it: removes the managed instance when
        /// <paramref name="proxyHost"/> is empty, updates the running instance's options, or
        /// starts a new one. The outcome is reported through the returned
        /// <see cref="ProxyValidationResult"/>; starting the local listener can still fail afterwards.
        /// </summary>
        /// <param name="proxyHost">Upstream proxy host, or empty to disable proxying.</param>
        /// <param name="proxyPort">Upstream proxy port.</param>
        /// <param name="username">Upstream proxy username, or <c>null</c>.</param>
        /// <param name="password">Upstream proxy password, or <c>null</c>.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The outcome of validating the upstream proxy.</returns>
        public async Task<ProxyValidationResult> ReconfigureAsync(string proxyHost, int proxyPort, string username = null, string password = null, CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            await _lock.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                // An empty host or a non-positive port disables proxying and counts as a valid
                // result, not an error.
                if (string.IsNullOrWhiteSpace(proxyHost) || proxyPort <= 0)
                {
                    if (_proxyServer != null)
                    {
                        _logger.Information("Removing proxy server");
                        await _proxyServer.StopAsync(ct).ConfigureAwait(false);
                        _proxyServer.Dispose();
                        _proxyServer = null;
                    }

                    return new ProxyValidationResult(true, null);
                }

                // validate the proxy address
                var validation = await ProxyServerValidator.ValidateUpstreamAsync(proxyHost, proxyPort, ct: ct).ConfigureAwait(false);

                if (!validation.IsValid)
                {
                    _logger.Warning("Validation failed: {ErrorMessage} for proxy {Host}:{Port}", validation.ErrorMessage, proxyHost, proxyPort);
                    return validation;
                }

                var opts = new ProxyServerOptions
                {
                    UpstreamHost = proxyHost,
                    UpstreamPort = proxyPort,
                    Username = username,
                    Password = password
                };

                // A running instance is updated in place, which keeps its local port stable for
                // clients.
                if (_proxyServer is { IsRunning: true })
                {
                    _logger.Information("Updating proxy options to {Host}:{Port}", proxyHost, proxyPort);
                    _proxyServer.UpdateOptions(opts);
                }
                else
                {
                    // An instance that exists but is not running is disposed and replaced rather
                    // than restarted.
                    _proxyServer?.Dispose();
                    _proxyServer = _proxyFactory();

                    _logger.Information("Starting new proxy server for {Host}:{Port}", proxyHost, proxyPort);
                    // If start throws, the new unstarted instance stays assigned; a later call
                    // disposes and replaces it.
                    await _proxyServer.StartAsync(opts, ct).ConfigureAwait(false);
                }

                return new ProxyValidationResult(true, null);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Stops the managed proxy server, if one is running. Bounded by an internal
        /// lifecycle-lock timeout and an uncancellable stop, so shutdown cannot hang on a lock
        /// held by another client and a shutdown-provided token cannot interrupt an in-flight
        /// stop — which would dispose the listener socket while the listener task may still run.
        /// </summary>
        /// <param name="ct">Cancellation token (not propagated — see above).</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task StopAsync(CancellationToken ct = default)
        {
            // A timeout gives up silently after a warning, so the proxy may still be running when
            // this returns.
            if (!await _lock.WaitAsync(StopLockTimeout, CancellationToken.None).ConfigureAwait(false))
            {
                _logger.Warning("Proxy server stop timed out after {TimeoutSeconds}s waiting for the lifecycle lock", StopLockTimeout.TotalSeconds);
                return;
            }

            try
            {
                if (_proxyServer != null)
                {
                    _logger.Information("Stopping proxy server");
                    await _proxyServer.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Does not take the lock; disposing while a reconfigure holds it can release a disposed
        /// semaphore.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _proxyServer?.Dispose();
            _lock.Dispose();
        }
    }
}
