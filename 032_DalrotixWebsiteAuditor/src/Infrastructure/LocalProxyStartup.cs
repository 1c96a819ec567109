using Dalrotix.Configuration;
using Dalrotix.Core.Proxy;
using Dalrotix.Proxy;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Starts the in-process proxy server on the host lifetime (so it survives the account-settings
/// window closing), registers it with <see cref="IProxyServerManager"/>, and persists the OS-assigned
/// ephemeral port in settings so consumers can discover it. Settings stores host + port + optional
/// SOCKS5 credentials only; scheme and projection live inside the proxy package.
/// </summary>
internal static class LocalProxyStartup
{
    /// <summary>
    /// Persists the OS-assigned port to <paramref name="settings"/> if the proxy is enabled and the
    /// port changed; returns true if the caller should write settings to disk. When the upstream has
    /// no host configured, the local proxy is disabled and the persisted port is cleared.
    /// </summary>
    public static bool Start(
        Settings settings,
        IProxyServerManager manager,
        Func<IProxyServer> proxyFactory,
        Serilog.ILogger logger)
    {
        var previous = settings.LocalProxyPort;
        settings.LocalProxyPort = TryStart(settings, manager, proxyFactory, logger);
        // Returns true only when the stored port changed, e.g. 0 becomes 53122 on first start, or
        // a previously saved port becomes 0 when the proxy is disabled or fails.
        return settings.LocalProxyPort != previous;
    }

    private static int TryStart(
        Settings settings,
        IProxyServerManager manager,
        Func<IProxyServer> proxyFactory,
        Serilog.ILogger logger)
    {
        // Without both an upstream host and a positive port the local proxy does not start, and 0
        // clears the persisted port.
        if (settings.ProxyPort <= 0 || string.IsNullOrEmpty(settings.ProxyHost))
        {
            return 0;
        }

        var proxy = proxyFactory();
        try
        {
            // Blocks synchronously on startup, so this call waits until the proxy is listening or
            // has failed.
            proxy.StartAsync(new ProxyServerOptions
                {
                    UpstreamHost = settings.ProxyHost,
                    UpstreamPort = settings.ProxyPort,
                    Username = settings.ProxyUsername,
                    Password = settings.ProxyPassword
                }).GetAwaiter().GetResult();

            // Registered only after a successful start, so the manager never holds a proxy that
            // failed to start.
            manager.SetRunningProxy(proxy);
            logger.Information("Local proxy started on 127.0.0.1:{Port}", manager.LocalProxyPort);
            return manager.LocalProxyPort;
        }
        catch (Exception ex)
        {
            // A failed proxy is disposed here because the manager never took ownership of it.
            proxy.Dispose();
            logger.Warning(ex, "Failed to start local proxy server via upstream {ProxyHost}:{ProxyPort}",
                settings.ProxyHost, settings.ProxyPort);
            return 0;
        }
    }
}
