using System.Collections.Concurrent;
using Dalrotix.Core.Http;
using Dalrotix.Core.Seo;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.UrlChecker;

/// <summary>
/// A spot check that may still be examined - the configuration and credentials it ran under,
/// its diff, and the captured responses keyed by URL.
/// </summary>
internal sealed class UrlSpotCheckContext
{
    public UrlSpotCheckContext(
        IWebsiteAuditorConfiguration configuration,
        CrawlCredentialScope credentialScope,
        ResponseVsRenderAnalyzer diff)
    {
        Configuration = configuration;
        CredentialScope = credentialScope;
        Diff = diff;
        // Ordinal comparison keeps URLs that differ only in case as separate entries.
        Responses = new ConcurrentDictionary<string, HttpRequestHttpWebResponseWrapper>(StringComparer.Ordinal);
    }

    public IWebsiteAuditorConfiguration Configuration { get; }

    public CrawlCredentialScope CredentialScope { get; }

    /// <summary>The diff the check ran under.</summary>
    public ResponseVsRenderAnalyzer Diff { get; }

    /// <summary>
    /// Set under the store's lock on add and on each successful find; expiry is measured from this
    /// time.
    /// </summary>
    public DateTimeOffset LastUsedAt { get; internal set; }

    public ConcurrentDictionary<string, HttpRequestHttpWebResponseWrapper> Responses { get; }
}

/// <summary>
/// Keeps recent spot check contexts, evicting anything idle for longer than <see cref="MaxAge"/>,
/// and the least recently used ones once the capacity is exceeded.
/// </summary>
internal sealed class UrlSpotCheckContexts
{
    /// <summary>
    /// With the default capacity, adding a 33rd live context evicts the least recently used one.
    /// </summary>
    internal const int Capacity = 32; 
    
    internal static UrlSpotCheckContexts Shared { get; } = new(TimeProvider.System);
    
    internal static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    private TimeProvider _clock;
    private int _capacity;

    private readonly Dictionary<string, UrlSpotCheckContext> _contexts;
    private readonly List<string> _order;
    private readonly Lock _lock = new();

    public UrlSpotCheckContexts(TimeProvider clock, int capacity = Capacity)
    {
        _clock = clock;
        _capacity = capacity;

        _contexts = new Dictionary<string, UrlSpotCheckContext>(StringComparer.Ordinal);
        _order = [];
    }

    /// <summary>Registers a context under a fresh unguessable identifier and returns it.</summary>
    internal string Add(UrlSpotCheckContext context)
    {
        // A random GUID in "N" form (32 hex digits) makes identifiers hard to guess and
        // practically unique.
        var id = Guid.NewGuid().ToString("N");

        DateTimeOffset now;
        lock (_lock)
        {
            // The time is read inside the lock so that stamps and expiry checks follow the same
            // order as the changes.
            now = _clock.GetUtcNow();

            context.LastUsedAt = now;
            _contexts[id] = context;
            _order.Add(id);

            // Expired contexts are swept on every add. Removal happens only when the context has
            // expired, so live ids stay in both collections.
            _order.RemoveAll(identifier => IsExpired(_contexts[identifier], now) && _contexts.Remove(identifier));

            // _order runs from least to most recently used, so trimming from the front evicts the
            // stalest entries first.
            while (_order.Count > _capacity)
            {
                _contexts.Remove(_order[0]);
                _order.RemoveAt(0);
            }
        }

        return id;
    }

    /// <summary>Looks up and refreshes a context, or <see langword="null"/> if it is unknown or expired.</summary>
    internal UrlSpotCheckContext Find(string checkId)
    {
        if (checkId is null)
        {
            return null;
        }

        lock (_lock)
        {
            var now = _clock.GetUtcNow();

            // An expired entry is reported as missing but left in place; the next add sweeps it
            // away.
            if (!_contexts.TryGetValue(checkId, out var context) || IsExpired(context, now))
            {
                return null;
            }

            context.LastUsedAt = now;

            // Moving the id to the end marks it as most recently used, which protects it from
            // capacity eviction.
            _order.Remove(checkId);
            _order.Add(checkId);
            
            return context;
        }
    }

    internal int Count
    {
        get
        {
            lock (_lock)
            {
                return _contexts.Count;
            }
        }
    }

    /// <summary>
    /// A context idle for exactly MaxAge is still live; at 30 minutes and 1 tick it has expired.
    /// </summary>
    private static bool IsExpired(UrlSpotCheckContext context, DateTimeOffset now) =>
        now - context.LastUsedAt > MaxAge;
}
