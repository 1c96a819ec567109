using System.Net.Http;
using System.Security.Authentication;

namespace Dalrotix.Common.Networking.Tls;

/// <summary>
/// Chooses the TLS backend on macOS. .NET there uses SecureTransport, which lacks TLS 1.3; the
/// runtime switch System.Net.Security.UseNetworkFramework moves the process to Network.framework.
/// Clients that must keep the long-proven path (credential-bearing backend calls) are pinned to
/// SecureTransport's TLS 1.2. Elsewhere every call does nothing.
/// </summary>
public static class MacOsTlsBackend
{
    public const string NetworkFrameworkSwitch = "System.Net.Security.UseNetworkFramework";

    /// <summary>
    /// The protocols offered on new connections: TLS 1.2 and 1.3, the OS picks the highest both
    /// sides speak.
    /// </summary>
    public const SslProtocols PreferredProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    /// <summary>
    /// Must run before the first HTTP or TLS client of the process is created.
    /// </summary>
    public static void EnableNetworkFrameworkForProcess()
    {
        if (OperatingSystem.IsMacOS())
        {
            AppContext.SetSwitch(NetworkFrameworkSwitch, true);
        }
    }

    /// <summary>
    /// On macOS limits the handler to TLS 1.2, which SecureTransport serves; returns the handler.
    /// </summary>
    public static HttpMessageHandler PinToSecureTransport(SocketsHttpHandler handler)
    {
        if (OperatingSystem.IsMacOS())
        {
            handler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12;
        }

        return handler;
    }
}
