using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Robots.Caching;

public interface IDisallowedUrisCache : IDisposable
{
    /// <summary>
    /// Returns whether the hash is disallowed together with the matching disallow rule (null when
    /// it is not disallowed).
    /// </summary>
    public (bool IsDisallowed, string DisallowedRule) IsDisallowed(long uriHash);
    public bool IsDisallowedFast(long uriHash);
    /// <summary>
    /// Callers key entries by a precomputed URL hash; lookups use the same hash.
    /// </summary>
    public void AddDisallowed(long urlHash, string url, UriSource uriSource, string disallowRule);
}
