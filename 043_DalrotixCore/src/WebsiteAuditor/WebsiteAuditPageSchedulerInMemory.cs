/*
 * Schedules website audit pages with all scheduler state kept in memory by the base class.
 * BuildFromDataSource reads crawl-log counts for the current depth, initialises progress, then,
 * when anything has been crawled, loads crawled URL hashes into the base's scheduled-hash cache
 * and fills link analysis data. Failed URLs are rescheduled by one database command. Clear and
 * Dispose only release the link scheduler.
 */
using Dalrotix.Core.Crawler;
using Serilog;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using FetchCrawledUrlHashesQuery = Dalrotix.Core.Crawler.Queries.FetchCrawledUrlHashesQuery;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Everything is done in memory.
/// </summary>
public sealed class WebsiteAuditPageSchedulerInMemory : PageSchedulerInMemory, IWebsiteAuditPageScheduler
{
    #region Properties

    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly ILinkScheduler _linkSchedulerInMemory;
    private readonly InMemoryBlockedExternalHostErrorRepository _blockedHostRepository;
    public ILinkScheduler LinkScheduler => _linkSchedulerInMemory;
    public IBlockedExternalHostErrorRepository BlockedExternalHostErrorRepository => _blockedHostRepository;

    #endregion

    #region Fields

    private bool _isWebsiteAuditPageSchedulerDisposed = false;

    #endregion

    /// <summary>
    /// firstInFirstOut is passed through to the base class.
    /// </summary>
    public WebsiteAuditPageSchedulerInMemory(bool firstInFirstOut, IProcessDatabaseSession databaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
        : base(firstInFirstOut, databaseSession, logger, CreateBlockedHostRepository(out var blockedHostRepository))
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _blockedHostRepository = blockedHostRepository;
        _linkSchedulerInMemory = new LinkSchedulerInMemory(logger);
    }

    /// <summary>
    /// The out parameter lets the constructor keep the concrete in-memory repository while the base
    /// call receives the same instance.
    /// </summary>
    private static InMemoryBlockedExternalHostErrorRepository CreateBlockedHostRepository(out InMemoryBlockedExternalHostErrorRepository concreteRepository)
    {
        concreteRepository = new InMemoryBlockedExternalHostErrorRepository();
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

        // Rescheduling happens inside the database command; no pages pass through this class.
        DatabaseSession.ExecuteCommand(new ReScheduledFailedUrlsCommand(includeNotFounds));
        DatabaseSession.ExecuteCommand(new DropAuditorIndexesCommand());
    }

    #region Scheduler

    public override void BuildFromDataSource(int currentCrawlDepth = -1)
    {
        IsFinished = false;
        IsCancelled = false;

        if (DatabaseSession == null || _websiteAuditCrawl == null)
        {
            return;
        }

        // The depth is passed as given, including -1.
        var crawlCounts = DatabaseSession.Query(new CrawlLogCountsQuery(currentCrawlDepth));

        InitPageSchedulerProgress(crawlCounts);

        UrlsRemaining = crawlCounts.Remaining;

        // If no scheduled URLs (links that haven't processed), do not fetch any URLs
        if (TotalUrlsCrawled == 0)
        {
            return;
        }

        // Reports the crawled and remaining totals before the hash load begins.
        LoadingScheduledUrls?.Invoke(crawlCounts.Crawled, crawlCounts.Remaining);

        // Loaded hashes go into the base's scheduled-hash cache, reporting counts through
        // ScheduledUrlsLoaded as they load.
        DatabaseSession.Query(new FetchCrawledUrlHashesQuery(ScheduledUriHashHashCache, count => ScheduledUrlsLoaded?.Invoke(count)));

        // Link data is filled only when both link analysis and compressed link analysis are
        // enabled.
        if (_websiteAuditCrawl.Settings.DoLinkAnalysis && _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
        {
            _linkSchedulerInMemory.Fill(DatabaseSession);
        }

        LoadedScheduledUrls?.Invoke();
    }

    /// <summary>
    /// Delegates to Dispose, so once disposed a later Clear does nothing.
    /// </summary>
    public void Clear()
    {
        Dispose();
    }

    public void Dispose()
    {
        if (!_isWebsiteAuditPageSchedulerDisposed)
        {
            _linkSchedulerInMemory?.Dispose();
            _isWebsiteAuditPageSchedulerDisposed = true;
        }
    }

    #endregion
}
