/*
 * Holds the fields read for one address from a proxy-check response. ProxyChecker's parser sets
 * every field except LastSeen by key name, and fields absent from the response stay null or false.
 */
namespace Dalrotix.Core.Networking.ProxyCheck;

public class IpResult
{
    public string? Asn { get; set; }
    
    public string? Provider { get; set; }

    public string? Country { get; set; }

    public string? Latitude { get; set; }
    public string? Longitude { get; set; }

    public string? City { get; set; }
    public string? ISOCode { get; set; }

    public bool IsProxy { get; set; }

    public bool IsVpn { get; set; }

    public string? ProxyType { get; set; }
    
    public int? Port { get; set; }

    public string? LastSeenHuman { get; set; }

    public long? LastSeenUnix { get; set; }

    /// <summary>
    /// Reads LastSeenUnix as seconds since the Unix epoch at offset zero, so 86400 gives exactly
    /// one day after the epoch; null stays null.
    /// </summary>
    public DateTimeOffset? LastSeen => LastSeenUnix == null
        ? null
        : DateTimeOffset.FromUnixTimeSeconds(LastSeenUnix.Value);

    public string? ErrorMessage { get; set; }
}
