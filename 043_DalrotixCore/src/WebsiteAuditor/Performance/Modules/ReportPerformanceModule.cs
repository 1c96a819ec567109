/*
 * Serves performance report data for one website audit crawl as JSON over HTTP GET routes. The
 * four aggregate handlers bind the crawl id from the request, open that crawl's database session
 * through the base module, and return the result of one chart query run on it. The three hint
 * handlers share Hints, which fetches one named section of hints, fills each kept hint with counts
 * and a score read from the crawl's hint statistics, and returns them lowest score first.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Performance.Queries;
using System.Linq;
using System.Reflection;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Modules
{
    class ReportPerformanceModule : BaseModule
    {

        private Application _application;

        public ReportPerformanceModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportPerformance")
        {
            _application = application;
            Get["/TimeToFirstByteAggregateByDepth"] = TimeToFirstByteAggregateByDepth;
            Get["/DownloadTimeAggregateByDepth"] = DownloadTimeAggregateByDepth;
            Get["/DownloadTimeAggregate"] = DownloadTimeAggregate;
            Get["/TimeToFirstByteAggregate"] = TimeToFirstByteAggregate;

            Get["/SiteSpeedUrlHints"] = SiteSpeedUrlHints;
            Get["/SiteSpeedResourceHints"] = SiteSpeedResourceHints;

            Get["/MobileHints"] = MobileHints;
        }

        private Response TimeToFirstByteAggregateByDepth(dynamic o)
        {
            var reportRequest = this.Bind<WebsiteAuditCrawlRequest>();
            // Runs before ProcessDatabaseSession is read on the next line; the same bind, open,
            // query order repeats in every aggregate handler.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(reportRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new TimeToFirstByteAggregateByDepthQuery()));
        }

        private Response DownloadTimeAggregateByDepth(dynamic o)
        {
            var reportRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(reportRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new DownloadTimeAggregateByDepthQuery()));
        }

        private Response TimeToFirstByteAggregate(dynamic o)
        {
            var reportRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(reportRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new TimeToFirstByteAggregateQuery()));
        }

        private Response DownloadTimeAggregate(dynamic o)
        {
            var reportRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(reportRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new DownloadTimeAggregateQuery()));
        }

        private Response MobileHints(dynamic o)
        {
            // The event is recorded before the hints are built, so it is added even if building
            // them throws.
            _application.AddUniqueUserEvent("Mobile Friendl Report");

            return Response.AsJson(Hints("Mobile Rendering"));
        }

        private Response SiteSpeedUrlHints(dynamic o)
        {
            _application.AddUniqueUserEvent("Site Speed Report");

            return Response.AsJson(Hints("Site Speed - URL Hints"));
        }

        private Response SiteSpeedResourceHints(dynamic o)
        {
            // Unlike the other two hint handlers, this one records no user event.
            return Response.AsJson(Hints("Site Speed - Resource Hints"));
         }

        /// <summary>
        /// Binds the request itself, so it only works while a request is being handled.
        /// </summary>
        private IEnumerable<PerformanceHint> Hints(string sectionName)
        {
            var reportRequest = this.Bind<WebsiteAuditCrawlRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(reportRequest.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);
            var hints = hintsClient.FetchSectionHints(sectionName);

            var hintStats = auditCrawl.HintStatistics;

            var hintsForAudit = new List<PerformanceHint>();

            var mode = auditCrawl.Settings.CrawlerType;


            // Get scores
            foreach (var hint in hints)
            {
                var id = hint.Id;
                // Hints whose Id does not end in "Urls" are left out of the result entirely.
                if (!id.EndsWith("Urls"))
                {
                    continue;
                }

                // For example an Id of "SlowPagesUrls" gives "SlowPagesScore"; Replace changes
                // every occurrence of "Urls" in the Id, not just the last.
                var scoreReln = id.Replace("Urls", "Score");

                // Both names must be public instance int properties on the statistics object; for
                // a missing name GetProperty returns null and the GetValue call throws.
                var score = (int)hintStats.GetType().GetProperty(scoreReln, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(hintStats);
                var urlCount = (int)hintStats.GetType().GetProperty(id, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(hintStats);

                PerformanceHint h = new PerformanceHint();

                Mapper.Initialize(cfg => cfg.CreateMap<Hint, PerformanceHint>());
                Mapper.Map(hint, h);

                // With no affected URLs the score is set to 100, so urlCount 0 with a stored score
                // of 40 reports 100.
                h.Score = urlCount > 0 ? score : 100;
                h.Urls = urlCount;

                // Resources stays 0 when the hint has no child id or the statistics have no
                // property of that name.
                if (hint.ChildHintId.IsNotNullOrEmpty())
                {
                    var childReln = hintStats.GetType().GetProperty(hint.ChildHintId, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (childReln != null)
                    {
                        var resourceCount = (int)childReln.GetValue(hintStats);
                        h.Resources = resourceCount;
                    }
                }

                hintsForAudit.Add(h);
            }

            // Lowest scores come first; equal scores are ordered by title.
            return hintsForAudit.OrderBy(h => h.Score).ThenBy(h => h.Title);
        }

        internal class PerformanceHint : Hint
        {
            public int Score { get; set; }
            public int Resources { get; set; }
        }
    }
}
