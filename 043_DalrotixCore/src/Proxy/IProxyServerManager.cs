/*
 * Contract for managing a local proxy: its port, asynchronous reconfiguration to a given proxy
 * host and port with optional credentials that returns a validation result, stopping, and setting
 * the running proxy.
 */
using Dalrotix.Proxy;

namespace Dalrotix.Core.Proxy;

public interface IProxyServerManager : IDisposable
{
    int LocalProxyPort { get; }

    Task<ProxyValidationResult> ReconfigureAsync(string proxyHost, int proxyPort, string? username = null, string? password = null, CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);

    void SetRunningProxy(IProxyServer proxyServer);
}
