/*
 * Schedules website audit pages through SQLite-backed caches under the crawl's data directory.
 * During the base call, four static helpers create the scheduled-hash cache, excluded-URL cache,
 * queue cache and blocked-host repository, and their out parameters keep the concrete types for
 * this class's own calls and disposal. On resume, SyncQueueOnResume reconciles the queue snapshot
 * with the audit database file, then BuildFromDataSource counts remaining work for the depth range
 * and scheduled HTML pages from the queue cache and loads crawled and queued URL hashes into the
 * scheduled cache. Failed URLs are rescheduled by inserting them into the queue cache.
 */
using System.IO;
using System.Linq;
using Serilog;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Works on a large scale by using file based/database caching to store the big data sets.
/// </summary>
/// <remarks>
/// Does NOT load everything into memory at once - keeps for speed whilst crawling.
/// </remarks>
public sealed class WebsiteAuditPageSqliteCacheScheduler : PageSchedulerSqliteCache, IWebsiteAuditPageScheduler
{
    #region Properties

    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly ILinkScheduler _linkScheduler;
    private readonly ScheduledUriHashSqliteCache _scheduledSqliteCache;
    private readonly ExcludedUriHashSqliteCache _excludedSqliteCache;
    /// <summary>
    /// Kept concrete because rescheduling, resume sync and progress counts call queue-cache members
    /// beyond what the base receives.
    /// </summary>
    private readonly PageSchedulerQueueSqliteCache _queueSqliteCache;
    private readonly BlockedExternalHostErrorRepository _blockedHostRepository;
    public ILinkScheduler LinkScheduler => _linkScheduler;
    public IBlockedExternalHostErrorRepository BlockedExternalHostErrorRepository => _blockedHostRepository;

    #endregion

    #region Fields

    private bool _isWebsiteAuditPageSchedulerDisposed = false;

    #endregion

    /// <summary>
    /// Each out variable is assigned inside the base call and stored in a field in the constructor
    /// body.
    /// </summary>
    public WebsiteAuditPageSqliteCacheScheduler(bool firstInFirstOut, IProcessDatabaseSession databaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
        : base(firstInFirstOut, databaseSession, websiteAuditCrawl, logger,
            CreateScheduledCache(websiteAuditCrawl, out var scheduledCache),
            CreateExcludedCache(websiteAuditCrawl, out var excludedCache),
            CreateQueueCache(websiteAuditCrawl, logger, out var queueCache),
            CreateBlockedHostRepository(websiteAuditCrawl, out var blockedHostRepository))
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _scheduledSqliteCache = scheduledCache;
        _excludedSqliteCache = excludedCache;
        _queueSqliteCache = queueCache;
        _blockedHostRepository = blockedHostRepository;
        // The link scheduler is owned here, with Bloom filters sized from the link href and HTML
        // node settings.
        _linkScheduler = new LinkSchedulerSqliteCache(logger, websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Id,
            BloomFilterSizing.ForLinkHrefHash(websiteAuditCrawl.Settings), BloomFilterSizing.ForLinkHtmlNodeHash(websiteAuditCrawl.Settings));
    }

    #region Methods

    private static PageSchedulerQueueSqliteCache CreateQueueCache(WebsiteAuditCrawl websiteAuditCrawl, ILogger logger, out PageSchedulerQueueSqliteCache concreteCache)
    {
        concreteCache = new PageSchedulerQueueSqliteCache(websiteAuditCrawl.DataDirectoryPath, logger);

        return concreteCache;
    }

    /// <summary>
    /// The Bloom filter is sized for the expected number of scheduled URLs taken from crawl
    /// settings.
    /// </summary>
    private static IScheduledUriHashCache CreateScheduledCache(WebsiteAuditCrawl websiteAuditCrawl, out ScheduledUriHashSqliteCache concreteCache)
    {
        concreteCache = new ScheduledUriHashSqliteCache(
            websiteAuditCrawl.DataDirectoryPath,
            bloomExpectedItems: BloomFilterSizing.ForScheduledUrls(websiteAuditCrawl.Settings));
        return concreteCache;
    }

    private static IExcludedUriHashCache CreateExcludedCache(WebsiteAuditCrawl websiteAuditCrawl, out ExcludedUriHashSqliteCache concreteCache)
    {
        concreteCache = new ExcludedUriHashSqliteCache(
            websiteAuditCrawl.DataDirectoryPath,
            bloomExpectedItems: BloomFilterSizing.ForExcludedUrls(websiteAuditCrawl.Settings));
        return concreteCache;
    }

    private static IBlockedExternalHostErrorRepository CreateBlockedHostRepository(WebsiteAuditCrawl websiteAuditCrawl, out BlockedExternalHostErrorRepository concreteRepository)
    {
        concreteRepository = new BlockedExternalHostErrorRepository(websiteAuditCrawl.DataDirectoryPath);
        return concreteRepository;
    }

    /// <summary>
    /// Only resets the finished and cancelled flags.
    /// </summary>
    public void DeleteExcludedUrls()
    {
        IsFinished = false;
        IsCancelled = false;
    }

    public void ReScheduleFailedUrls(bool includeNotFounds)
    {
        IsFinished = false;
        IsCancelled = false;

        if (DatabaseSession == null || _websiteAuditCrawl == null)
        {
            return;
        }

        // Not-found responses are included only when includeNotFounds is true.
        var pages = DatabaseSession.Query(new FetchFailedUrlsAsPageToCrawlQuery(includeNotFounds));

        if (pages is { Count: > 0 })
        {
            // Goes straight into the queue cache rather than through the base scheduling path.
            _queueSqliteCache.InsertRescheduledPages(pages.ToArray());
            // The failed rows are deleted only after their pages were inserted into the queue.
            DatabaseSession.ExecuteCommand(new DeleteFailedUrlsFromAuditCommand(includeNotFounds));
        }

        // Runs even when no failed pages were found.
        DatabaseSession.ExecuteCommand(new DropAuditorIndexesCommand());
    }

    /// <summary>
    /// Reconciles the queue SQLite snapshot with the loaded/DB truth before building the scheduler caches.
    /// </summary>
    public void SyncQueueOnResume()
    {
        // The queue snapshot is synced first, then checked against the audit database.
        _queueSqliteCache.SyncQueueSnapshot();

        // The audit database is the file data.sb inside the crawl's data directory.
        var auditFilePath = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "data.sb");
        _queueSqliteCache.SyncWithAuditDatabase(auditFilePath);
    }

    #endregion

    #region Scheduler

    public override void BuildFromDataSource(int currentCrawlDepth = -1)
    {
        IsFinished = false;
        IsCancelled = false;

        if (DatabaseSession == null || _websiteAuditCrawl == null)
        {
            return;
        }

        var crawlCounts = DatabaseSession.Query(new AuditCrawlCountsQuery());

        // A depth of -1 is treated as 0 before the minimum and maximum depths are taken.
        var depths = SchedulerCrawlStageHelper.MinAnMaxDepthRange(currentCrawlDepth == -1 ? 0 : currentCrawlDepth);
        var minCrawlDepth = depths.minDepth;
        var maxCrawlDepth = depths.maxDepth;

        // Remaining work is counted from the queue cache within that depth range, not from the
        // audit counts query.
        crawlCounts.Remaining = _queueSqliteCache.GetRemainingCount(minCrawlDepth, maxCrawlDepth);

        // HTML source enum values are cast to int to match how the queue cache stores sources.
        var htmlSourceValues = UriSourceExtensions.HtmlSources().Select(s => (int)s).ToList();
        crawlCounts.HtmlPagesScheduled = _queueSqliteCache.GetHtmlScheduledCount(htmlSourceValues);

        InitPageSchedulerProgress(crawlCounts);

        UrlsRemaining = crawlCounts.Remaining;

        // If no scheduled URLs (links that haven't processed), do not fetch any URLs
        if (TotalUrlsCrawled == 0)
        {
            return;
        }

        // Reports the crawled and remaining totals before the hashes are loaded.
        LoadingScheduledUrls?.Invoke(crawlCounts.Crawled, crawlCounts.Remaining);

        // Crawled URL hashes go into the scheduled cache first.
        DatabaseSession.Query(new FetchCrawledUrlHashesOnlyQuery(ScheduledUriHashCache, count => ScheduledUrlsLoaded?.Invoke(count)));
        // Hashes of still-queued URLs are added to the same cache, so both crawled and queued URLs
        // count as scheduled.
        _queueSqliteCache.LoadScheduledUriHashes(ScheduledUriHashCache, count => ScheduledUrlsLoaded?.Invoke(count));

        // Link data is filled only when both link analysis and compressed link analysis are
        // enabled.
        if (_websiteAuditCrawl.Settings.DoLinkAnalysis && _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
        {
            _linkScheduler.Fill(DatabaseSession);
        }

        LoadedScheduledUrls?.Invoke();
    }

    /// <summary>
    /// Disposes the link scheduler after the base Clear.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        _linkScheduler?.Dispose();
    }

    public void Dispose()
    {
        if (!_isWebsiteAuditPageSchedulerDisposed)
        {
            // The insert flusher is stopped before any cache is disposed.
            StopInsertFlusher();
            _linkScheduler?.Dispose();
            _blockedHostRepository?.Dispose();
            _scheduledSqliteCache?.Dispose();
            _excludedSqliteCache?.Dispose();
            _queueSqliteCache?.Dispose();
            _isWebsiteAuditPageSchedulerDisposed = true;
        }
    }

    #endregion
}
