/*
 * A process-wide static store of the latest statistics per audit crawl ID in a concurrent
 * dictionary. Update stamps the snapshot and adds or replaces it, Get returns null for unknown
 * IDs, and ClearIfEmpty removes entries older than three hours, swapping in a fresh dictionary
 * once that empties a store that had been written to.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;

namespace Dalrotix.Core.WebsiteAuditor;

public static class WebsiteAuditorProcessStatisticsCache
{
    /// <summary>
    /// Created with a concurrency level of 4 and an initial capacity of 200.
    /// </summary>
    private static ConcurrentDictionary<long, WebsiteAuditorProcessStatistics> _processStatistics = new(4, 200);
    /// <summary>
    /// False after any Update and true again after the swap, so an already fresh dictionary is not
    /// replaced.
    /// </summary>
    private static bool _isEmpty = true;

    public static void ClearIfEmpty()
    {
        foreach (var pair in _processStatistics)
        {
            // An entry last updated at 09:00 UTC is removed by the first call after 12:00 UTC.
            if (pair.Value.LastUpdated.AddHours(3) < DateTime.UtcNow)
            {
                _processStatistics.TryRemove(pair.Key, out _);
            }
        }

        if (_processStatistics.Count == 0 && !_isEmpty)
        {
            _processStatistics.Clear();
            _processStatistics = null;

            _processStatistics = new ConcurrentDictionary<long, WebsiteAuditorProcessStatistics>();
            _isEmpty = true;
        }
    }

    public static void Update(long websiteAuditCrawlId, WebsiteAuditorProcessStatistics statistics)
    {
        _isEmpty = false;
        // Sets LastUpdated on the caller's object itself, which is also the stored instance.
        statistics.LastUpdated = DateTime.UtcNow;

        if (_processStatistics.ContainsKey(websiteAuditCrawlId))
        {
            _processStatistics[websiteAuditCrawlId] = statistics;
            return;
        }

        _processStatistics.TryAdd(websiteAuditCrawlId, statistics);
    }

    public static WebsiteAuditorProcessStatistics Get(long websiteAuditCrawlId)
    {
        if (!_processStatistics.TryGetValue(websiteAuditCrawlId, out WebsiteAuditorProcessStatistics statistics))
        {
            return null;
        }

        return statistics;
    }

    public static void Remove(long websiteAuditCrawlId)
    {
        _processStatistics.TryRemove(websiteAuditCrawlId, out _);
    }
}
