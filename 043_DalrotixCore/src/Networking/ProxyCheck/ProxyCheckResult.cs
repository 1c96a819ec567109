/*
 * Collects one proxy-check response: the parsed per-address entries keyed by IP, a status that
 * starts as Unknown, and an optional error message.
 */
using System.Net;

namespace Dalrotix.Core.Networking.ProxyCheck;

public class ProxyCheckResult
{
    public Dictionary<IPAddress, IpResult> Results { get; internal set; } = new Dictionary<IPAddress, IpResult>();

    public StatusResult Status { get; set; } = StatusResult.Unknown;

    public string? Error { get; set; }

    /// <summary>
    /// Looks only at the first entry in Results; with no entries it returns false, and IsProxy
    /// below works the same way.
    /// </summary>
    public bool IsVpn()
    {
        var result = Results.Values.FirstOrDefault();
        return result is { IsVpn: true };
    }

    public bool IsProxy()
    {
        var result = Results.Values.FirstOrDefault();
        return result is { IsProxy: true };
    }
}
