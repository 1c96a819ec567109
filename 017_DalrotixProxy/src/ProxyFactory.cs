using System.Net;

namespace Dalrotix.Proxy;

/// <summary>
/// Builds the WebProxy a client should use, preferring the local relay over the upstream proxy.
/// </summary>
public static class ProxyFactory
{
    /// <summary>
    /// Creates a <see cref="WebProxy"/> pointing at the local proxy server when
    /// <paramref name="localProxyPort"/> is greater than zero. Otherwise, when
    /// <paramref name="proxyHost"/> and <paramref name="proxyPort"/> are set, returns a proxy
    /// for that host with the given credentials; returns null when neither applies.
    /// </summary>
    public static WebProxy? Create(int localProxyPort, string? proxyHost, int proxyPort,
        string? proxyUsername = null, string? proxyPassword = null)
    {
        if (localProxyPort > 0)
        {
            // The local relay adds the upstream login itself, so no credentials are set here.
            return new WebProxy("127.0.0.1", localProxyPort);
        }

        if (string.IsNullOrEmpty(proxyHost) || proxyPort <= 0)
        {
            return null;
        }

        var proxy = new WebProxy(proxyHost, proxyPort);
        // Credentials are set only when both username and password are non-empty; otherwise the
        // proxy is used without a login.
        if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
        {
            proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
        }

        return proxy;
    }
}
