using System.Net.Sockets;

namespace Dalrotix.Proxy;

/// <summary>
/// An upstream HTTP proxy server that listens on a local loopback port and forwards
/// traffic to a configured upstream proxy.
/// </summary>
public interface IProxyServer : IDisposable
{
    /// <summary>
    /// Gets the local port the proxy is listening on.
    /// </summary>
    int Port { get; }

    /// <summary>
    /// Gets a value indicating whether the proxy server is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Gets the number of currently active connections.
    /// </summary>
    int ActiveConnectionCount { get; }

    /// <summary>
    /// Starts the proxy server with the specified options.
    /// </summary>
    /// <param name="options">The proxy server configuration.</param>
    /// <param name="ct">A token to cancel the operation.</param>
    Task StartAsync(ProxyServerOptions options, CancellationToken ct = default);

    /// <summary>
    /// Stops the proxy server.
    /// </summary>
    /// <param name="ct">A token to cancel the operation.</param>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Updates the upstream proxy configuration without restarting the server.
    /// Only valid while the server is running.
    /// </summary>
    /// <param name="options">The new upstream configuration.</param>
    void UpdateOptions(ProxyServerOptions options);
}
