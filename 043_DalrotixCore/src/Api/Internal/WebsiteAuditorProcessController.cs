/*
 * Serves HTTP GET endpoints that report the progress of website audit crawls and start, pause,
 * resume, queue, cancel or delete them. A progress read checks
 * WebsiteAuditorProcessStatisticsCache first. On a miss, GetStatisticsById rebuilds the statistics
 * either from the crawl's stored JSON or from its settings and per-stage progress, and writes the
 * result back to the cache. Most lifecycle actions write a new status onto the crawl record
 * through UpdateWebsiteAuditStatus, and some also call the audit background service controller
 * that the constructor resolves. A static flag, shared by every controller instance, makes a
 * request that arrives during an uncached fetch answer false instead of starting a second fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Processing;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Core.Api.Internal;

public class WebsiteAuditorProcessController : BaseController
{
    /// <summary>
    /// Resolved once in the constructor and used by the lifecycle endpoints.
    /// HasWebsiteAuditInProgress and PauseAllAndQueue check it for null before using it.
    /// </summary>
    private readonly IAuditBackgroundServiceController _auditBackgroundServiceController;
    /// <summary>
    /// Static, so one value is shared across all requests. The background fetch sets it to true,
    /// and it is cleared both in the fetch's finally block and again after the await.
    /// </summary>
    private static bool _fetching;

    public WebsiteAuditorProcessController(IServiceScopeFactory serviceScopeFactory)
    {
        Logger = Logger.ForContext(GetType());

        
        // The scope lasts only until the constructor returns, and the resolved service reference
        // is kept in the field.
        using var scope = serviceScopeFactory.CreateScope();
        _auditBackgroundServiceController = scope.ServiceProvider.GetRequiredService<IAuditBackgroundServiceController>();
    }

    [HttpGet]
    public async Task<IActionResult> GetWebsiteAuditorProgressStatistics(CancellationToken token = default)
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToLong();

        // An id of 0 is rejected with 400 before any cache or database work.
        if (websiteAuditCrawlId == 0)
        {
            return BadRequest();
        }

        // A cache hit returns the stored object as it is. Unlike the cache path inside
        // GetStatisticsById, this path does not refresh LowMemoryReason or PausedReason from the
        // crawl.
        var websiteAuditorProcessStatistics = WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawlId);
        if (websiteAuditorProcessStatistics != null)
        {
            return Json(websiteAuditorProcessStatistics);
        }

        if (_fetching)
        {
            Logger.Information("WebsiteAuditorProgressStatistics: Fetching already in progress. {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            // Returns a JSON false with status 200, so the client must tell "busy" apart from real
            // statistics by the shape of the body.
            return Json(false);
        }

        // The work runs on the thread pool. The token passed to Task.Run only prevents the
        // delegate from starting; once it runs, it is not cancelled.
        var getStatisticsTask = Task.Run<IActionResult>(() =>
        {
            _fetching = true;

            Logger.Information("WebsiteAuditorProgressStatistics: Fetching progress statistics {WebsiteAuditCrawlId}", websiteAuditCrawlId);

            try
            {
                var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

                // A non-null result means the crawl was not found, and the client receives an
                // empty JSON object with status 200.
                var response = MissingCrawlResponse(Logger, websiteAuditCrawlId, websiteAuditCrawl);

                if (response is not null)
                {
                    return Json(response);
                }

                // Assigns the outer captured variable, which is read after the finally block to
                // choose between the statistics and a 500.
                websiteAuditorProcessStatistics = GetStatisticsById(Logger, ProcessDatabaseSession, websiteAuditCrawl, DalrotixConfig);

                Logger.Information("WebsiteAuditorProgressStatistics: Fetched progress statistics {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }
            catch (Exception exception)
            {
                // The exception is logged and swallowed. The statistics variable stays null, so
                // the request ends with status 500.
                Logger.Error(exception, "WebsiteAuditorProgressStatistics: Error getting website auditor progress statistics. {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }
            finally
            {
                // Runs on every exit, including the early not-found return, so the flag cannot
                // stay set after this delegate finishes.
                _fetching = false;

                Logger.Information("WebsiteAuditorProgressStatistics: Reset _fetching State {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }

            if (websiteAuditorProcessStatistics != null)
            {
                return Json(websiteAuditorProcessStatistics);
            }
            
            return StatusCode(500);
        }, token);

        // If the token is cancelled, this throws OperationCanceledException while the background
        // delegate may still be running and will clear the flag itself when it finishes.
        await getStatisticsTask.WaitAsync(token);

        _fetching = false;

        Logger.Information("WebsiteAuditorProgressStatistics: Returning State {WebsiteAuditCrawlId}", websiteAuditCrawlId);

        // The task has already completed at this point, so reading Result does not block.
        return getStatisticsTask.Result;
    }

    // Checks if [websiteAuditCrawl] is null; if it is, returns an empty response object. 
    internal static object MissingCrawlResponse(ILogger logger,
        long websiteAuditCrawlId,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Returning null tells the caller to go on loading statistics. Any non-null value is sent
        // to the client as it is.
        if (websiteAuditCrawl is not null)
        {
            return null;
        }

        logger.Information(
            "WebsiteAuditorProgressStatistics: crawl {WebsiteAuditCrawlId} not found",
            websiteAuditCrawlId);
        // An anonymous type with no members serialises to an empty JSON object.
        return new { };
    }

    /// <summary>
    /// Tries three sources in order: the cache, then the crawl's serialized statistics, then a
    /// fresh object built from the crawl's settings and stage progress. Each path that returns
    /// statistics also writes them to the cache, so the next call takes the first path.
    /// </summary>
    public static WebsiteAuditorProcessStatistics GetStatisticsById(ILogger logger,
        ProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl,
        Dalrotix.WebsiteAuditor.Abstractions.Configuration.DalrotixConfig dalrotixConfig)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(processDatabaseSession);
        // These guards throw before anything is logged. They are ArgumentNullException, which the
        // outer catch filter lets pass untouched.
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        logger.Debug("Retrieving statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

        try
        {
            var statistics = WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawl.Id);
            if (statistics is not null)
            {
                logger.Debug("Fetched cached statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

                // Only the two reason fields are copied from the current crawl onto the cached
                // object. Every other cached field, including JobStatus and ProcessStatistics,
                // stays as it was cached.
                statistics.LowMemoryReason = websiteAuditCrawl.LowMemoryReason;
                statistics.PausedReason = websiteAuditCrawl.PausedReason;
                WebsiteAuditorProcessStatisticsCache.Update(websiteAuditCrawl.Id, statistics);

                logger.Debug("Updated cached statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

                return statistics;
            }

            // Stored JSON takes priority over building from settings. On this path the reason
            // fields come from the JSON, not from the crawl.
            if (!string.IsNullOrEmpty(websiteAuditCrawl.SerializedJobProcessStatistics))
            {
                logger.Debug("Deserializing statistics from stored data for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

                try
                {
                    statistics = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(websiteAuditCrawl.SerializedJobProcessStatistics.AsMemory());
                    WebsiteAuditorProcessStatisticsCache.Update(websiteAuditCrawl.Id, statistics);

                    logger.Debug("Successfully deserialized and cached statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
                    return statistics;
                }
                catch (Exception exception)
                {
                    // The crawl id is tagged on the inner exception, which is then wrapped in an
                    // InvalidOperationException. Because of its type, the wrapper passes the outer
                    // catch filter without being tagged again.
                    exception.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;

                    throw new InvalidOperationException($"Failed to deserialize statistics for crawl ID {websiteAuditCrawl.Id}", exception);
                }
            }

            logger.Debug("Creating new statistics object for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

            // ProcessesPerMinute is filled from the crawl's MaximumNumberThreads setting.
            statistics = new WebsiteAuditorProcessStatistics
            {
                LowMemoryReason = websiteAuditCrawl.LowMemoryReason,
                PausedReason = websiteAuditCrawl.PausedReason,
                WebsiteAuditCrawlId = websiteAuditCrawl.Id,
                Completion = websiteAuditCrawl.ProcessCompletion,
                ProcessesPerMinute = websiteAuditCrawl.Settings.MaximumNumberThreads
            };

            CrawledLogFactoryOptions crawlLogFactoryOptions;
            try
            {
                crawlLogFactoryOptions = CrawledLogFactoryOptions.Create(websiteAuditCrawl, dalrotixConfig.IsCloud);
                statistics.CrawledLog = CrawledLogFactory.Create(logger, crawlLogFactoryOptions, dalrotixConfig);
            }
            catch (Exception exception)
            {
                // The id is tagged and the exception rethrown with its original stack. Unless it
                // is an ArgumentNullException or an InvalidOperationException, the outer catch
                // writes the same key and value again.
                exception.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;
                throw;
            }

            var newJobStatus = websiteAuditCrawl.Status.ToString();

            // On a freshly built object, the previous status logged here is whatever default
            // JobStatus holds.
            logger.Information("JobStatus changed from {PreviousJobStatus} to {NewJobStatus} for crawl {WebsiteAuditCrawlId}",
                statistics.JobStatus,
                newJobStatus,
                websiteAuditCrawl.Id);

            // JobStatus must be set before AddProcessStatistics runs, because a running stage
            // copies it into Log.
            statistics.JobStatus = newJobStatus;
            // The list has to exist before AddProcessStatistics appends to it.
            statistics.ProcessStatistics = [];
            AddProcessStatistics(statistics, websiteAuditCrawl, logger);

            logger.Debug("Updating newly created and cached new statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            WebsiteAuditorProcessStatisticsCache.Update(websiteAuditCrawl.Id, statistics);
            logger.Debug("Successfully created and cached new statistics for website audit crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

            return statistics;
        }
        catch (Exception exception) when (exception is not (ArgumentNullException or InvalidOperationException))
        {
            exception.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;

            throw;
        }
    }

    /// <summary>
    /// Adds entries in a fixed order. The five source stages are added only when their setting is
    /// enabled, and the three build stages are always considered. For example, with only
    /// CrawlWebsite enabled, crawling complete and reports running, the list ends up as "Crawl
    /// Progress" at 100 and "Processing Audit Data" at 50. The two export stages share the
    /// description "Building Exports".
    /// </summary>
    private static void AddProcessStatistics(WebsiteAuditorProcessStatistics statistics, WebsiteAuditCrawl crawl, ILogger logger)
    {
        if (crawl.Settings.CrawlWebsite)
        {
            logger.Debug("Add Crawler Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
            AddProcessStatisticsEntry(statistics, "WebsiteAuditorCrawlProcess", "Crawl Progress", crawl.WebsiteAuditProgress.Crawl);
        }

        if (crawl.Settings.CrawlSitemaps)
        {
            logger.Debug("Add Sitemaps Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
            AddProcessStatisticsEntry(statistics, "XmlSitemapCrawlProcess", "XML Sitemaps", crawl.WebsiteAuditProgress.XmlSitemaps);
        }

        if (crawl.Settings.CrawlUrlList)
        {
            logger.Debug("Add URL List Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
            AddProcessStatisticsEntry(statistics, "UrlListCrawlProcess", "URL Lists", crawl.WebsiteAuditProgress.UrlList);
        }

        if (crawl.Settings.CrawlGoogleAnalytics)
        {
            logger.Debug("Add Google Analytics Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
            AddProcessStatisticsEntry(statistics, "GoogleAnalyticsCrawlProcess", "Google Analytics", crawl.WebsiteAuditProgress.GoogleAnalytics);
        }

        if (crawl.Settings.CrawlGoogleSearchConsole)
        {
            logger.Debug("Add Google Search Console Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
            AddProcessStatisticsEntry(statistics, "GoogleSearchConsoleCrawlProcess", "Google Search Console", crawl.WebsiteAuditProgress.GoogleSearchConsole);
        }

        logger.Debug("Add Building Exports Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
        AddProcessStatisticsEntry(statistics, "BuildExportsProcess", "Building Exports", crawl.WebsiteAuditProgress.BuildingExports);

        logger.Debug("Add Building S3 Exports Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
        AddProcessStatisticsEntry(statistics, "AutoS3ExportsProcess", "Building Exports", crawl.WebsiteAuditProgress.BuildingS3Exports);

        logger.Debug("Add Building Reports Process Statistics for website audit crawl {WebsiteAuditCrawlId}", crawl.Id);
        AddProcessStatisticsEntry(statistics, "BuildAuditStatisticProcess", "Processing Audit Data", crawl.WebsiteAuditProgress.BuildingReports);
    }

    /// <summary>
    /// Only the Running and Complete states add an entry, so any other state leaves the list
    /// unchanged. A stage's presence in the list therefore means it has at least started.
    /// </summary>
    private static void AddProcessStatisticsEntry(WebsiteAuditorProcessStatistics statistics, string processName, string processDescription, WebsiteAuditProgressState progressState)
    {
        switch (progressState)
        {
            case WebsiteAuditProgressState.Running:
                statistics.ProcessStatistics.Add(new ProcessStatistics {
                    Name = processName,
                    Description = processDescription,
                    Completion = 50,
                    IsComplete = false,
                    IsStarted = true
                });

                // Each running stage overwrites Log with the job status, so the final value is the
                // same no matter how many stages are running.
                statistics.Log = statistics.JobStatus;

                break;
            case WebsiteAuditProgressState.Complete:
                statistics.ProcessStatistics.Add(new ProcessStatistics {
                    Name = processName, 
                    Description = processDescription,
                    Completion = 100,
                    IsComplete = true,
                    IsStarted = true
                });

                break;
        }
    }

    [HttpGet]
    public IActionResult HasWebsiteAuditInProgress()
    {
        if (_auditBackgroundServiceController is null)
        {
            // Without the background controller, the endpoint reports that no audit is in
            // progress.
            return Json(false);
        }

        var threadCount = Request.GetQueryString("maxNumberOfThreads").ToInt();
        var numberOfWebsiteAuditCrawlsProcessing = GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(MainDatabaseSession);

        // An audit counts as in progress exactly when another one cannot be started, given the
        // requested thread count and the threads already used by processing crawls. The reason
        // returned through the out parameter is discarded.
        var isInProgress = !_auditBackgroundServiceController.CanStartAudit(out _, threadCount, numberOfWebsiteAuditCrawlsProcessing);

        return Json(isInProgress);
    }

    [HttpGet]
    public IActionResult Pause()
    {
        // The external connection check comes before authorisation, so an external caller gets the
        // exception rather than a 403.
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Pause Audit");
            
        // The PauseRequested status is saved to the crawl record before the background service is
        // asked to pause it.
        UpdateWebsiteAuditStatus(WebsiteAuditorStatus.PauseRequested, websiteAuditCrawlId);

        _auditBackgroundServiceController.PauseAudit(websiteAuditCrawlId);
       
        return Ok();
    }

    [HttpGet]
    public IActionResult PauseAllAndQueue()
    {
        if (_auditBackgroundServiceController is null)
        {
            Logger.ForContext<WebsiteAuditorProcessController>().Fatal("AuditBackgroundServiceController dependency is null.");
            return StatusCode(500, "Internal server error. Contact support.");
        }
        
        try
        {
            // This call sits inside the try block, so anything it throws is turned by the catch
            // blocks below into a 400 or 500 response instead of propagating.
            ThrowExceptionIfExternalConnection();

            if (!IsAuthorised())
            {
                Logger.ForContext<WebsiteAuditorProcessController>().Warning("Unauthorized access attempt to PauseAllAndQueue");
                return Forbid();
            }

            Logger.ForContext<WebsiteAuditorProcessController>().Information("User action: Suspend all website audits initiated");
            _auditBackgroundServiceController.PauseAllAndQueue();

            return Ok();
        }
        catch (ArgumentNullException ex)
        {
            Logger.ForContext<WebsiteAuditorProcessController>().Error(ex, "ArgumentNullException encountered during PauseAllAndQueue.");
            // An ArgumentNullException maps to 400, InvalidOperationException to 500, and any
            // other exception to 500 with a different message.
            return BadRequest("Invalid input. Ensure all required parameters are provided.");
        }
        catch (InvalidOperationException ex)
        {
            Logger.ForContext<WebsiteAuditorProcessController>().Error(ex, "The operation is invalid due to the current state of the application.");
            return StatusCode(500, "A server error occurred. Try again later.");
        }
        catch (Exception ex)
        {
            Logger.ForContext<WebsiteAuditorProcessController>().Error(ex, "An unexpected error occurred during PauseAllAndQueue.");
            return StatusCode(500, "Unexpected server error. Contact support.");
        }
    }

    [HttpGet]
    public IActionResult Start([FromServices] ExporterTaskManager exporterTaskManager)
    {
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        if (websiteAuditCrawlId == 0)
        {
            return BadRequest();
        }

        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Start Audit");

        // Any leftover background entry for this crawl is removed before it is marked Queued.
        _auditBackgroundServiceController.RemoveZombieAudit(websiteAuditCrawlId);
        UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Queued, websiteAuditCrawlId);

        return Ok();
    }

    [HttpGet]
    public IActionResult Resume()
    {
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        if (websiteAuditCrawlId == 0)
        {
            return BadRequest();
        }

        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Resume Audit");

        _auditBackgroundServiceController.RemoveZombieAudit(websiteAuditCrawlId);
        // ResumeRequested also makes UpdateWebsiteAuditStatus run RemoveReasonForStopCommand on
        // the crawl.
        UpdateWebsiteAuditStatus(WebsiteAuditorStatus.ResumeRequested, websiteAuditCrawlId);
        
        return Ok();
    }

    [HttpGet]
    public IActionResult QueueAudit()
    {
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        if (websiteAuditCrawlId == 0)
        {
            return BadRequest();
        }

        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Queue Audit");

        // Unlike Start, this does not remove a leftover background entry first; it only sets the
        // status.
        UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Queued, websiteAuditCrawlId);

        return Ok();
    }
    
    [HttpGet]
    public IActionResult Cancel()
    {
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Cancel Audit");
            
        // Cancellation is handed entirely to the background service, and no status is written
        // here.
        _auditBackgroundServiceController.CancelAudit(websiteAuditCrawlId);

        return Ok();
    }

    [HttpGet]
    public IActionResult QueueCount()
    {
        var queue = MainDatabaseSession.Query(new FetchWebsiteAuditCrawlQueueQuery());

        // The count is sent as a JSON string rather than a number.
        return Json(queue.Count.ToString());
    }

    [HttpGet]
    public IActionResult Queue()
    {
        // DeserializeBasicUIData runs on the queried list before Url, Status, Created and
        // ProcessCompletion are read from each crawl.
        var queue = MainDatabaseSession.Query(new FetchWebsiteAuditCrawlQueueQuery()).DeserializeBasicUIData();

        var resultQueue = new List<object>();

        foreach (var crawl in queue)
        {
            string displayName;
            displayName = "Website Audit for " + crawl.Url;

            resultQueue.Add(new {
                id = crawl.Id,
                status = (int)crawl.Status,
                displayName,
                created = crawl.Created.ToShortDateString(),
                progress = crawl.ProcessCompletion,
            });
        }

        return Json(resultQueue);
    }

    [HttpGet]
    public IActionResult DeleteJob()
    {
        ThrowExceptionIfExternalConnection();
        if (!IsAuthorised()) return Forbid();

        var websiteAuditCrawlId = Request.GetQueryString("id").ToLong();

        if (websiteAuditCrawlId == 0)
        {
            return BadRequest();
        }
        
        Logger.ForContext<WebsiteAuditorProcessController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Delete Audit");

        // The delete command is executed directly, with no call to the background service.
        MainDatabaseSession.ExecuteCommand(new DeleteWebsiteAuditCrawlCommand(websiteAuditCrawlId));

        return Ok();
    }

    /// <summary>
    /// Loads the crawl, sets its status, saves the time with the local clock and clears Scheduled.
    /// For the two resume statuses it also runs the command that removes the stop reason. It then
    /// serialises the crawl and saves it with the update command.
    /// </summary>
    private void UpdateWebsiteAuditStatus(WebsiteAuditorStatus auditStatus, long websiteAuditCrawlId)
    {
        var crawl = GetWebsiteAuditCrawlById(websiteAuditCrawlId);

        crawl.Status = auditStatus;
        crawl.SavedStatusAt = DateTime.Now;
        crawl.Scheduled = false;

        if (auditStatus == WebsiteAuditorStatus.ResumeRequested ||
            auditStatus == WebsiteAuditorStatus.Resuming)
        {
            MainDatabaseSession.ExecuteCommand(new RemoveReasonForStopCommand(crawl));
        }
        
        // Runs after every field change and the reason removal, right before the crawl is passed
        // to the update command.
        crawl.Serialize();

        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(crawl));
    }
}
