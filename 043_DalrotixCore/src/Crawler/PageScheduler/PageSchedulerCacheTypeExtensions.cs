namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Extension methods for <see cref="PageSchedulerCacheType"/>.
/// </summary>
public static class PageSchedulerCacheTypeExtensions
{
    /// <summary>
    /// Returns true when the cache type uses database-backed storage for scheduled URLs.
    /// </summary>
    public static bool IsDatabaseBacked(this PageSchedulerCacheType cacheType)
        => cacheType is PageSchedulerCacheType.Sqlite or PageSchedulerCacheType.FrontierSqlite;
}
