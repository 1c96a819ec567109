using System.Text;

namespace Dalrotix.Proxy;

/// <summary>
/// Configuration for the upstream HTTP proxy server.
/// </summary>
public sealed class ProxyServerOptions
{
    /// <summary>
    /// The upstream proxy hostname (e.g., "proxy.example.com").
    /// </summary>
    public string UpstreamHost { get; init; } = null!;

    /// <summary>
    /// The upstream proxy port (e.g., 8080).
    /// </summary>
    public int UpstreamPort { get; init; }

    /// <summary>
    /// Username for Proxy-Authorization Basic auth on the upstream proxy (optional).
    /// </summary>
#pragma warning disable S6418 // Security rule triggers incorrectly on the Username property name
    public string? Username { get; init; }
#pragma warning restore S6418

    /// <summary>
    /// Password for Proxy-Authorization Basic auth on the upstream proxy (optional).
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// Gets a value indicating whether authentication is configured.
    /// </summary>
    public bool HasCredentials =>
        !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

    /// <summary>
    /// Builds the Proxy-Authorization Basic header value if credentials are configured.
    /// </summary>
    /// <returns>The base64-encoded credential string, or <see langword="null"/> if not configured.</returns>
    public string? BuildProxyAuthorizationHeaderValue()
    {
        // Both values must be non-empty. A username without a password, or the reverse, sends no
        // header at all.
        if (!HasCredentials)
        {
            return null;
        }

        // A colon in Username is not escaped, so the receiver splits the credentials at the first
        // colon.
        var credentials = Username + ":" + Password;
        var encodedBytes = Encoding.UTF8.GetBytes(credentials);
        var encodedString = System.Convert.ToBase64String(encodedBytes);
        return "Basic " + encodedString;
    }
}
