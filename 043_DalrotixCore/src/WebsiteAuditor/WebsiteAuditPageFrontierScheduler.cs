/*
 * Schedules pages for a website audit from a segmented on-disk frontier store. During the base
 * call the constructor passes the base class a concurrent URL hash set, an excluded-URL SQLite
 * cache, a frontier log store and a blocked-host repository, all sized from crawl settings or
 * placed under the crawl's data directory. BuildFromDataSource is the resume path: it preloads
 * crawled URL hashes into membership, reconciles the store against that membership, seeds dispatch
 * state and reports progress for the current depth band. Failed URLs are put back by appending
 * them straight to the frontier. Dispose releases the stores once.
 */
using Dalrotix.Core.Crawler;
using Serilog;
using Dalrotix.Core.Crawler.Frontier;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;

namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Works on a large scale by using file based/database caching to store the big data sets.
/// Scheduling comes from the segmented dispatch <see cref="FrontierStore"/>
/// with reconciliation on resume.
/// </summary>
public sealed class WebsiteAuditPageFrontierScheduler : PageSchedulerFrontier, IWebsiteAuditPageScheduler, IDisposable
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly ILinkScheduler _linkScheduler;
    /// <summary>
    /// Concrete type kept so Dispose and Clear can release the same instance the base class
    /// receives through its interface.
    /// </summary>
    private readonly BlockedExternalHostErrorRepository _blockedHostRepository;
    private bool _isDisposed = false;

    public ILinkScheduler LinkScheduler => _linkScheduler;

    public IBlockedExternalHostErrorRepository BlockedExternalHostErrorRepository => _blockedHostRepository;

    /// <summary>
    /// Dispatch order comes from the frontier's depth bands, so firstInFirstOut is not used.
    /// </summary>
    public WebsiteAuditPageFrontierScheduler(bool firstInFirstOut, IProcessDatabaseSession databaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
        : base(databaseSession, logger,
            new ConcurrentUriHashSet(BloomFilterSizing.ForScheduledUrls(websiteAuditCrawl.Settings)),
            new ExcludedUriHashSqliteCache(websiteAuditCrawl.DataDirectoryPath, bloomExpectedItems: BloomFilterSizing.ForExcludedUrls(websiteAuditCrawl.Settings)),
            new FrontierLogStore(websiteAuditCrawl.DataDirectoryPath, logger),
            CreateBlockedHostRepository(websiteAuditCrawl, out var blockedHostRepository))
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        // Filled through the out parameter of CreateBlockedHostRepository, which runs inside the
        // base call, so this class and the base share one instance.
        _blockedHostRepository = blockedHostRepository;
        // The link scheduler is owned here, not by the base class, with Bloom filters sized from
        // the link href and HTML node settings.
        _linkScheduler = new LinkSchedulerSqliteCache(logger, websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Id,
            BloomFilterSizing.ForLinkHrefHash(websiteAuditCrawl.Settings), BloomFilterSizing.ForLinkHtmlNodeHash(websiteAuditCrawl.Settings));
    }

    /// <summary>
    /// Only resets the finished and cancelled flags; nothing is removed.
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

        // Failed URLs come back as pages to crawl, with not-found responses included when
        // includeNotFounds is true.
        var pages = DatabaseSession.Query(new FetchFailedUrlsAsPageToCrawlQuery(includeNotFounds));

        if (pages is { Count: > 0 })
        {
            // Appended without a membership check, because these URLs were already crawled and may
            // already be members.
            AppendBypassingMembership(pages);
            // The failed rows are deleted only when pages were found and appended.
            DatabaseSession.ExecuteCommand(new DeleteFailedUrlsFromAuditCommand(includeNotFounds));
        }

        // Runs whether or not any failed pages were found.
        DatabaseSession.ExecuteCommand(new DropAuditorIndexesCommand());
    }

    /// <summary>
    /// Resume work happens in BuildFromDataSource, so this only logs.
    /// </summary>
    public void SyncQueueOnResume()
    {
        Logger.Information("Nothing to sync; resume reconciliation runs in BuildFromDataSource");
    }

    public override void BuildFromDataSource(int currentCrawlDepth = -1)
    {
        IsFinished = false;
        IsCancelled = false;

        if (DatabaseSession == null || _websiteAuditCrawl == null)
        {
            return;
        }

        var crawlCounts = DatabaseSession.Query(new AuditCrawlCountsQuery());

        // With nothing crawled there are no hashes to preload, and reconciliation runs against the
        // membership as it stands.
        if (crawlCounts.Crawled > 0)
        {
            // Membership must be preloaded BEFORE reconcile/dedupe
            long appendedSum = 0;
            // Sums pending entries over every band, for example cursors of (10 appended, 4
            // dispatched) and (5, 5) give 6.
            foreach (var cursor in Store!.GetCursors().Values)
            {
                appendedSum += cursor.AppendedCount - cursor.DispatchedCount;
            }

            // Clamped so a sum above int.MaxValue is reported as int.MaxValue instead of wrapping.
            LoadingScheduledUrls?.Invoke(crawlCounts.Crawled, (int)Math.Min(int.MaxValue, appendedSum));

            DatabaseSession.Query(new StreamCrawledUrlHashesQuery(
                hash => Membership!.Add(hash),
                count => ScheduledUrlsLoaded?.Invoke(count)));
        }

        // Must follow the hash preload so reconciliation dedupes against complete membership.
        var reconcile = FrontierResumeReconciler.Reconcile(
            Store!, Membership!,
            count => ScheduledUrlsLoaded?.Invoke(count),
            Logger);

        InitDispatchStateFromStore(reconcile.Cursors);

        // A depth of -1 is treated as 0, and the band is chosen from the first value of the depth
        // range for that depth.
        var band = FrontierBands.FromDepthRange(
            SchedulerCrawlStageHelper.MinAnMaxDepthRange(currentCrawlDepth == -1 ? 0 : currentCrawlDepth).Item1);

        long remaining = 0;
        // Only the current band's pending count is reported; a band with no cursor leaves 0.
        if (reconcile.Cursors.TryGetValue(band, out var cur))
        {
            remaining = cur.AppendedCount - cur.DispatchedCount;
        }

        crawlCounts.Remaining = (int)Math.Min(int.MaxValue, remaining);
        crawlCounts.HtmlPagesScheduled = (int)Math.Min(int.MaxValue, reconcile.HtmlPendingCount);
        InitPageSchedulerProgress(crawlCounts);

        UrlsRemaining = crawlCounts.Remaining;

        // Progress is initialised first so a fresh audit still reports its counts before
        // returning.
        if (crawlCounts.Crawled == 0)
        {
            return;
        }

        if (_websiteAuditCrawl.Settings.DoLinkAnalysis && _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
        {
            _linkScheduler.Fill(DatabaseSession);
        }

        LoadedScheduledUrls?.Invoke();
    }

    /// <summary>
    /// Also disposes the link scheduler and blocked-host repository that the base Clear does not
    /// own.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        _linkScheduler?.Dispose();
        _blockedHostRepository?.Dispose();
    }

    /// <summary>
    /// The flag makes repeat calls return at once, so each store is disposed once.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _linkScheduler?.Dispose();
        _blockedHostRepository?.Dispose();
        Membership?.Dispose();
        ExcludedUriHashCache?.Dispose();
        Store?.Dispose();
        _isDisposed = true;
    }

    private static IBlockedExternalHostErrorRepository CreateBlockedHostRepository(WebsiteAuditCrawl websiteAuditCrawl, out BlockedExternalHostErrorRepository concreteRepository)
    {
        concreteRepository = new BlockedExternalHostErrorRepository(websiteAuditCrawl.DataDirectoryPath);
        return concreteRepository;
    }
}
