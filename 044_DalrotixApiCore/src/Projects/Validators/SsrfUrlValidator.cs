using System.Net;
using System.Net.Sockets;

namespace Dalrotix.Api.Core.Projects.Validators;

/// <summary>
/// Pure URL/SSRF validation logic shared by project validators.
/// </summary>
/// <remarks>
/// Deliberately address-based. Several common-case exploits are string patterns (decimal IPs such as
/// <c>http://2130706433/</c>, hex IPs such as <c>http://0x7f000001/</c>, IPv6-mapped IPv4 such as
/// <c>http://[::ffff:127.0.0.1]/</c>) that are meaningless to test as character patterns. They
/// only become visible once the URL has been parsed into a <see cref="Uri"/> and the host string
/// has been turned into an actual address. A string denylist alone therefore cannot reject them.
///
/// Known limitation: this still cannot protect against DNS rebinding (a hostname that resolves to
/// a public address at validation time and to a private address moments later during crawling),
/// because the crawler resolves the host again when it makes its own requests. Closing that gap
/// would require resolving-and-pinning addresses end to end.
/// </remarks>
public static class SsrfUrlValidator
{
    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="url"/> is a well formed http or https
    /// URL that does not resolve to a private, reserved, or otherwise blocked address.
    /// </summary>
    /// <param name="url">The candidate URL. Null, empty, or whitespace is rejected.</param>
    /// <returns>
    /// <see langword="true"/> for a syntactically valid http or https URL whose host is an
    /// address that is not blocked or a name that resolves only to addresses that are not
    /// blocked; otherwise <see langword="false"/>. A host that does not resolve is treated as
    /// not allowed.
    /// </returns>
    public static bool IsAllowed(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!IsHttpScheme(uri.Scheme))
        {
            return false;
        }

        var host = uri.Host;
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        if (IsBlockedHostName(host))
        {
            return false;
        }

        if (IPAddress.TryParse(host, out var literal))
        {
            return !IsBlockedAddress(literal);
        }

        try
        {
            var addresses = Dns.GetHostAddresses(host);
            if (addresses.Length == 0)
            {
                return false;
            }

            foreach (var address in addresses)
            {
                if (IsBlockedAddress(address))
                {
                    return false;
                }
            }

            return true;
        }
        catch (SocketException)
        {
            // Unresolvable host: not allowed.
            return false;
        }
        catch (ArgumentException)
        {
            // Host string rejected by the resolver.
            return false;
        }
    }

    private static bool IsHttpScheme(string scheme) =>
        string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
        || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    private static bool IsBlockedHostName(string host) =>
        string.Equals(host, "metadata.google.internal", StringComparison.OrdinalIgnoreCase);

    private static bool IsBlockedAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        return address.AddressFamily switch
        {
            AddressFamily.InterNetwork => IsBlockedIpv4(address.GetAddressBytes()),
            AddressFamily.InterNetworkV6 =>
                address.IsIPv4MappedToIPv6
                    ? IsBlockedIpv4(address.MapToIPv4().GetAddressBytes())
                    : IsBlockedIpv6(address),
            _ => true,
        };
    }

    private static bool IsBlockedIpv4(byte[] bytes)
    {
        // Reserved / private / non public IPv4 ranges, covering 0.0.0.0/8 and all decimal, hex,
        // or octal spellings of these because the address has already been normalised here.
        if (bytes[0] == 10)
        {
            return true; // 10.0.0.0/8
        }

        if (bytes[0] == 127)
        {
            return true; // loopback 127.0.0.0/8
        }

        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return true; // 172.16.0.0/12
        }

        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return true; // 192.168.0.0/16
        }

        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return true; // link local 169.254.0.0/16 (cloud metadata lives at 169.254.169.254)
        }

        if (bytes[0] == 100 && (bytes[1] & 0xC0) == 64)
        {
            return true; // shared address space 100.64.0.0/10 (includes 100.100.100.200)
        }

        if (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0)
        {
            return true; // IETF protocol assignments 192.0.0.0/24
        }

        if (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19))
        {
            return true; // benchmarking 198.18.0.0/15
        }

        if (bytes[0] >= 224)
        {
            return true; // multicast 224.0.0.0/4, reserved 240.0.0.0/4 and broadcast
        }

        if (bytes[0] == 0)
        {
            return true; // 0.0.0.0/8 current network / this host
        }

        return false;
    }

    private static bool IsBlockedIpv6(IPAddress address)
    {
        if (address.IsIPv6LinkLocal
            || address.IsIPv6SiteLocal
            || address.IsIPv6Multicast
            || address.Equals(IPAddress.IPv6Loopback)
            || address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        // Unique local fc00::/7.
        var bytes = address.GetAddressBytes();
        return (bytes[0] & 0xFE) == 0xFC;
    }
}
