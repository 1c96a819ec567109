/*
 * Runs the save sequence for pending, crawled and dequeued pages, then forces statistics and
 * progress updates; Clear and Dispose share one teardown that releases both URI hash caches.
 */
using Dalrotix.Core.Processing;

namespace Dalrotix.Core.Crawler.PageScheduler;

public partial class PageSchedulerRedisCache : IProcessScheduler, IPageScheduler, IDisposable
{
    public void InsertPendingPagesAndStatistics()
    {
        InsertPendingPages();
        DeleteCrawledPages();
        RequeuePendingPages();

        RequeueDequeuedPagesToCrawl();

        ForceUpdateAllStatisticsAndProgress();
    }

    private void ForceUpdateAllStatisticsAndProgress()
    {
        UpsertProgress();
        UpsertStageProgress();
        UpdateStatistics(forceUpdate: true);
    }

    public void Clear() => Dispose();

    public void SaveScheduledUrls() => InsertPendingPagesAndStatistics();

    public void ClearExcludedUris() => this._excludedUriHashCache.Clear();

    public bool IsClosedOrDispose()
    {
        // The null check runs before IsConnected, so a missing connection reports closed instead
        // of throwing.
        if (this._isDisposed || _redis is null || !_redis.IsConnected)
            return true;

        return false;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose(bool disposing)
    {
        // Caches are released only once and only when disposing is true, but the flag is set
        // either way.
        if (!_isDisposed && disposing)
        {
            _excludedUriHashCache?.Dispose();
            _scheduledUriHashCache?.Dispose();
        }

        _isDisposed = true;
    }
}
