namespace Dalrotix.Core.Networking.ProxyCheck;

/// <summary>
/// Returns null when the egress address cannot be resolved, so callers must check.
/// </summary>
public interface IEgressIpResolver
{
    /// <summary>
    /// Resolves the external egress IP address of the current system.
    /// </summary>
    Task<string?> GetIpAddressAsync();
}
