using System.Collections.Concurrent;
using Dalrotix.Core.Chrome;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Per-URL cache of <see cref="MinifyInsight.ResourceEstimate" />, so a URL's savings estimate
/// can be read without rebuilding it.
/// </summary>
public sealed class MinifyEstimates
{
    private readonly ConcurrentDictionary<long, MinifyInsight.ResourceEstimate> _byUrlHash = new();

    /// <summary>
    /// Returns the cached estimate for <paramref name="urlHash" />, building it from
    /// <paramref name="entry" /> on a miss. Null when no estimate could be built.
    /// </summary>
    public MinifyInsight.ResourceEstimate? GetOrEstimate(long urlHash, EntryItem entry)
    {
        if (_byUrlHash.TryGetValue(urlHash, out var cached))
        {
            return cached;
        }

        // Runs outside any lock, so two threads missing on the same hash may both build an
        // estimate; the first to be added wins.
        var build = MinifyInsight.EstimateResource(entry);
        if (build is not { } estimate)
        {
            return null;
        }

        // TryAdd keeps an entry another thread already stored, and a null build is never cached,
        // so that URL is rebuilt on every call.
        _byUrlHash.TryAdd(urlHash, estimate);
        return estimate;
    }

    public int Count => _byUrlHash.Count;

    public bool Contains(long urlHash) => _byUrlHash.ContainsKey(urlHash);
}
