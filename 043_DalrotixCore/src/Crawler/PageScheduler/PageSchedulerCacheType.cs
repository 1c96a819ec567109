namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// The scheduler cache types determine the rough underlying schema of the PageToCrawl table.
/// The RealTimeScheduler has an additional UrlResourceList table and is able to serve pages to the scheduler from within the database, 
/// </summary>
public enum PageSchedulerCacheType
{
    /// <summary>
    /// Does not write scheduled pages to queue until audit is finalized.
    /// </summary>
    InMemory,   
    /// <summary>
    /// Follows the in-memory approach, but writes scheduled pages to the queue immediately.
    /// </summary>
    RealTime,   
    /// <summary>
    /// As per realtime, but uses new database tables to track scheduled/discovered urls.
    /// </summary>
    UrlResourceList,
    /// <summary>
    /// Disk-backed priority queue using two B-tree tables (QueueEntry + QueueRouteBucket).
    /// Designed for 100M+ URL audits with bounded memory and O(batch) dispatch latency.
    /// </summary>
    DurableQueue
}
