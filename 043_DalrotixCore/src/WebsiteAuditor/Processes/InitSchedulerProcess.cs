/*
 * Gets the page scheduler ready for a crawl by syncing its queue, restoring URLs that were waiting
 * on rate-limit retries, and rebuilding the scheduled URL set from stored data. Process
 * checkpoints the WAL, records the crawled log and then calls GetAndReinstateScheduler, which goes
 * on to GetAndReinstateInMemoryScheduler. The scheduler's loading events are mapped to crawl log
 * events and unsubscribed once the build is done. The updated crawl record is written to the main
 * database before the process marks its scheduler finished.
 */
using System;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.Command;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Commands;

namespace Dalrotix.Core.WebsiteAuditor.Processes;

public class InitSchedulerProcess : InlineProcess
{
    public const string Name = "Initializing URL Scheduler";
    
    private readonly IWebsiteAuditPageScheduler _pageScheduler;
    private readonly RateLimitRecoveryHost _rateLimitRecovery;
    private readonly int _currentCrawlDepth;
    private CrawledLog _crawledLog;
    
    public InitSchedulerProcess(
        CrawlerProcessOptions crawlerProcessOptions,
        int currentCrawlDepth)
        : base(Name, crawlerProcessOptions.Logger)
    {
        _pageScheduler = crawlerProcessOptions.WebsiteAuditPageScheduler;
        _rateLimitRecovery = crawlerProcessOptions.RateLimitRecovery;
        _currentCrawlDepth = currentCrawlDepth;
        
        ProcessType = ProcessType.Task;
        
        Logger.Information("InitSchedulerProcess initialized successfully with scheduler type {SchedulerType}", 
            _pageScheduler.GetType().Name);
    }

    public override void Interrupt()
    {
        Logger.Information("Process interrupt requested");
    }

    public override void Cancel()
    {
        Logger.Information("Process cancellation requested");
        // Cancellation goes to the process scheduler, whereas Interrupt only logs.
        ProcessScheduler.Cancel();
        Logger.Information("Process scheduler cancelled");
    }

    public override void Dispose()
    {
    }

    public override IProcessScheduler GetProcessScheduler()
    {
        return Dalrotix.Core.Processing.Process.DefaultProcessScheduler(4);
    }

    public override CrawledLog GetCrawledLog()
    {
        return _crawledLog;
    }

    public override void Process(
        WebsiteAuditCrawl websiteAuditCrawl,
        CrawledLog crawledLog,
        CookieInfoJar cookieInfoJar)
    {
        Logger.Information("Starting process for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl?.Id);

        ExecuteTruncateWalCheckPoints();
        IncrementAndUpdateProgressCounter();

        // This is set before the scheduler is reinstated because ReconcileRateLimitRetryJournal
        // writes work-state rows through _crawledLog.
        _crawledLog = crawledLog;
        crawledLog.Log = "Loading URLs";

        LogEvent(websiteAuditCrawl, "Initializing Scheduler");
        GetAndReinstateScheduler(websiteAuditCrawl);
        
        IncrementAndUpdateProgressCounter();

        // Finishing the scheduler here marks the end of the task, and the WAL is then truncated a
        // second time.
        ProcessScheduler.Finished();
        Logger.Information("Process completed successfully for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl?.Id);
        ExecuteTruncateWalCheckPoints();
    }

    private void GetAndReinstateScheduler(WebsiteAuditCrawl websiteAuditCrawl)
    {
        IncrementAndUpdateProgressCounter();
        
        GetAndReinstateInMemoryScheduler(websiteAuditCrawl);
    }

    private void GetAndReinstateInMemoryScheduler(WebsiteAuditCrawl websiteAuditCrawl)
    {
        IncrementAndUpdateProgressCounter();

        // Each of the two known scheduler types syncs its own queue on resume, and any other
        // scheduler falls back to a command run on the process database.
        if (_pageScheduler is WebsiteAuditPageSqliteCacheScheduler sqliteScheduler)
        {
            sqliteScheduler.SyncQueueOnResume();
        }
        else if (_pageScheduler is WebsiteAuditPageFrontierScheduler frontierScheduler)
        {
            frontierScheduler.SyncQueueOnResume();
        }
        else
        {
            ProcessDatabaseSession.ExecuteCommand(new SyncPageToCrawlQueueCommand());
        }

        // The retry journal is reconciled after the queue sync and before BuildFromDataSource, so
        // restored retries are in place when the scheduled set is rebuilt.
        ReconcileRateLimitRetryJournal(websiteAuditCrawl);

        // These are filled in by the LoadingScheduledUrls handler and read after the build to pick
        // the summary message; if the event never fires, both stay 0 and the plain "Finished
        // loading URLs" path is used.
        int crawled = 0;
        int scheduled = 0;

        // Each handler is kept in a local so the same delegate instance can be removed again.
        Action<int, int> loadingScheduledUrls = (crawledToLoad, scheduledToLoad) =>
        {
            crawled = crawledToLoad;
            scheduled = scheduledToLoad;

            if (scheduledToLoad > 0)
            {
                LogEvent(websiteAuditCrawl, $"Loading {scheduledToLoad} queued and {crawledToLoad} audited URLs");
            }
            else
            {
                LogEvent(websiteAuditCrawl, "Loading Queued URLs");
            }
        };
        _pageScheduler.LoadingScheduledUrls += loadingScheduledUrls;

        Action<int> scheduledUrlsLoaded = (scheduledUrls) =>
        {
            // The total quoted here is the scheduled count captured by the earlier
            // LoadingScheduledUrls event.
            LogEvent(websiteAuditCrawl, $"Loaded {scheduledUrls} URLs of total {scheduled} URLs");
        };
        _pageScheduler.ScheduledUrlsLoaded += scheduledUrlsLoaded;
        
        Action loadedScheduledUrls = () =>
        {
            LogEvent(websiteAuditCrawl, "Queued URLs Loaded");
        };
        _pageScheduler.LoadedScheduledUrls += loadedScheduledUrls;

        IncrementAndUpdateProgressCounter();

        // When failed URLs are re-audited, they are rescheduled first and the build is given -1 in
        // place of the current crawl depth.
        if (websiteAuditCrawl.ReAuditFailedUrls)
        {
            Logger.Information("Re-audit failed URLs is enabled, re-scheduling failed URLs");
            LogEvent(websiteAuditCrawl, "Re-scheduling failed URLs");
            _pageScheduler.ReScheduleFailedUrls(websiteAuditCrawl.ReAuditFailedUrls);
            _pageScheduler.BuildFromDataSource(-1);
        }
        else
        {
            _pageScheduler.BuildFromDataSource(_currentCrawlDepth);
        }
        
        // Excluded URLs are deleted after the build, so entries that the build brings back are
        // removed as well.
        _pageScheduler.DeleteExcludedUrls();

        // Serialize runs before the update command so the stored record reflects the crawl
        // object's current state.
        websiteAuditCrawl.Serialize();
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
        
        LogEvent(websiteAuditCrawl, "Loading link data");
        
        if (scheduled > 0)
        {
            if (crawled > 0)
            {
                Logger.Information("Finished loading URLs - Scheduled: {ScheduledCount}, Crawled: {CrawledCount}", scheduled, crawled);
                LogEvent(websiteAuditCrawl, $"Finished loading {scheduled} queued and {crawled} audited URLs");
            }
            else
            {
                Logger.Information("Finished loading URLs - Scheduled: {ScheduledCount}", scheduled);
                LogEvent(websiteAuditCrawl, $"Finished loading {scheduled} queued URLs");
            }
        }
        else
        {
            Logger.Information("Finished loading URLs - no scheduled URLs found");
            LogEvent(websiteAuditCrawl, "Finished loading URLs");
        }

        // Unsubscribing stops later scheduler loads from writing events to this crawl's log.
        _pageScheduler.LoadingScheduledUrls -= loadingScheduledUrls;
        _pageScheduler.ScheduledUrlsLoaded -= scheduledUrlsLoaded;
        _pageScheduler.LoadedScheduledUrls -= loadedScheduledUrls;
        
        Logger.Information("In-memory scheduler setup completed successfully");
    }

    private void ReconcileRateLimitRetryJournal(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Without a recovery host there is no retry journal to reconcile, so the step is skipped
        // entirely.
        if (_rateLimitRecovery == null)
        {
            return;
        }

        LogEvent(websiteAuditCrawl, "Reconciling rate-limit retries");

        // The as-cast passes null when the scheduler does not implement IRetryOwnershipAware.
        var restoreResult = _rateLimitRecovery.ReconcileAndRestore(_pageScheduler as IRetryOwnershipAware);

        Logger.Information(
            "Rate-limit retry journal reconciled for {WebsiteAuditCrawlId}: Restored={Restored} ManualResume={ManualResume} Unresolved={Unresolved} State={State}",
            websiteAuditCrawl?.Id,
            restoreResult.Restored,
            restoreResult.ManualResume,
            restoreResult.UnresolvedCount,
            restoreResult.State);

        // Existing work-state rows are cleared on every reconcile, and waiting rows are then
        // rebuilt only from the journal.
        _crawledLog?.ClearWorkStateRows();
        if (restoreResult.UnresolvedCount > 0 && _crawledLog != null)
        {
            // The observer's AttemptStateChanged upserts each change into the crawled log, so the
            // rows republished from the journal end up in the work-state table.
            var attemptObserver = new RateLimitAttemptObserver(
                _rateLimitRecovery,
                SchedulerCrawlStage.Web.ToString(),
                Logger,
                null)
            {
                AttemptStateChanged = change => _crawledLog.UpsertWorkState(change)
            };
            var republished = attemptObserver.PublishWaitingFromJournal();
            // The waiting count comes from UnresolvedCount, not from the number of rows
            // republished.
            _crawledLog.SetWaitingToRetryCount(restoreResult.UnresolvedCount);
            LogEvent(websiteAuditCrawl, $"Restored {restoreResult.UnresolvedCount} URLs waiting to retry after rate limiting");
            Logger.Information(
                "Republished {Published} Waiting rows from the retry journal",
                republished);
        }
    }
}
