/*
 * Keeps hint statistics per crawl id in one shared static dictionary; Update stores a list and Get
 * reads it back, both under a lock on that dictionary so concurrent callers never touch it at
 * once.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Hints;

public class HintStatisticsCache
{
    private static readonly Dictionary<long, List<HintStatistics>> _hintStatistics = [];
    
    public static void Update(long websiteAuditCrawlId, List<HintStatistics> statistics)
    {
        lock (_hintStatistics)
        if (_hintStatistics.ContainsKey(websiteAuditCrawlId))
        {
            _hintStatistics[websiteAuditCrawlId] = statistics;
        }
        else
        {
            _hintStatistics.Add(websiteAuditCrawlId, statistics);
        }
    }

    public static List<HintStatistics> Get(long websiteAuditCrawlId)
    {
        lock (_hintStatistics)
        if (_hintStatistics.ContainsKey(websiteAuditCrawlId))
        {
            return _hintStatistics[websiteAuditCrawlId];
        }
        // Null, not an empty list, means nothing has been stored yet for this crawl id.
        return null;
    }
}
