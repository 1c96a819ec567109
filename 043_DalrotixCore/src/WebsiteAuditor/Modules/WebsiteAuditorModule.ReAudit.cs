/*
 * Two request handlers reset a stored website audit crawl so it can run again. Each reads the
 * crawl id from the query string and loads the crawl. It marks the crawl ResumeRequested, zeroes
 * its progress and clears saved state. It rebuilds the crawl log from counts in the per-process
 * database, deletes process statistics and the stop reason, and saves the crawl. The handlers
 * differ only in the ReAuditFailedUrls flag they set.
 */
using Nancy;
using Newtonsoft.Json.Linq;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {

        private Response ReAuditFailedUrls(object o)
        {
            Application.AddUserEvent("Re-Audit Failed URLs");

            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            // The id is a dynamic query value. A missing or zero id returns 400 before any
            // database access, so nothing is loaded or changed.
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }

            var websiteAudit = MainDatabaseSession.Query<WebsiteAuditCrawl>(
                new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));


            websiteAudit.Status = WebsiteAuditorStatus.ResumeRequested;
            // Setting this flag to true is the only thing that separates this handler from
            // ReFinishAudit, which runs the same steps with false.
            websiteAudit.ReAuditFailedUrls = true;
            websiteAudit.WebsiteAuditProgress.ResetStates();
            websiteAudit.ProcessCompletion = 0;
            websiteAudit.CompletionPercentage = 0;

            // Saved state and serialized statistics are cleared so the resumed run starts without
            // the previous run's values.
            websiteAudit.State = null;
            websiteAudit.SerializedJobProcessStatistics = null;
            var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAudit, new ToolType[1]);
            // The crawl log is rebuilt with the configured per-second limit, then seeded with the
            // counts the process database holds for the current crawl depth. That is why the
            // process session is obtained first.
            websiteAudit.CrawledLog =
                new CrawledLog(websiteAudit.Settings.MaximumNumberUrlsPerSecond);
            var crawlCounts =
                processDatabaseSession.Query(new CrawlLogCountsQuuery(
                    CrawledLog.CurrentCrawlDepth(websiteAudit)));
            websiteAudit.CrawledLog.Init(crawlCounts);
            
            processDatabaseSession.Execute(new DeleteProcessStatisticsCommand());

            MainDatabaseSession.Execute(new RemoveReasonForStopCommand(websiteAudit));

            // The update runs last, so the reset fields and new status are written in one save
            // after the stop reason is removed.
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAudit));

            return new Response
            {
                StatusCode = HttpStatusCode.OK
            };
        }

        private Response ReFinishAudit(object o)
        {
            Application.AddUserEvent("Re-Finish Audit");

            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }


            var websiteAudit = MainDatabaseSession.Query<WebsiteAuditCrawl>(
                new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

            websiteAudit.Status = WebsiteAuditorStatus.ResumeRequested;
            // Same reset as ReAuditFailedUrls, but with the flag false.
            websiteAudit.ReAuditFailedUrls = false;
            websiteAudit.WebsiteAuditProgress.ResetStates();
            websiteAudit.ProcessCompletion = 0;
            websiteAudit.CompletionPercentage = 0;

            websiteAudit.State = null;
            websiteAudit.SerializedJobProcessStatistics = null;
            var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAudit, new ToolType[1]);
            websiteAudit.CrawledLog =
                new CrawledLog(websiteAudit.Settings.MaximumNumberUrlsPerSecond);
            var crawlCounts =
                processDatabaseSession.Query(new CrawlLogCountsQuuery(
                    CrawledLog.CurrentCrawlDepth(websiteAudit)));
            websiteAudit.CrawledLog.Init(crawlCounts);
            
            processDatabaseSession.Execute(new DeleteProcessStatisticsCommand());

            MainDatabaseSession.Execute(new RemoveReasonForStopCommand(websiteAudit));

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAudit));

            return new Response
            {
                StatusCode = HttpStatusCode.OK
            };
        }

    }
}
