/*
 * Exposes HTTP GET endpoints for watching and controlling website audit crawls. Progress
 * statistics come from a cache first, then from statistics serialized on the crawl record, and
 * otherwise are built from each stage's progress state and the crawl log counts; the result is
 * written back to the cache. Pause, cancel, start and the capacity check go through the shared
 * auditor manager. Resume and delete only change the main database, and the queue endpoints read
 * the queued crawls from it. Every handler reads its arguments from the query string and ignores
 * the route parameter object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Nancy;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    /// <summary>
    /// Module whose handlers each take one query string argument and either return JSON or a bare
    /// status code.
    /// </summary>
    internal class WebsiteAuditorProcessModule : BaseModule
    {

        /// <summary>
        /// Taken from the application in the constructor; only HasWebsiteAuditInProgress checks it
        /// for null before use.
        /// </summary>
        private readonly WebsiteAuditorManager _websiteAuditorManager;

        /// <summary>
        /// Indicates if we are currently fetching the progress statistics.
        /// </summary>
        private bool _fetching;

        /// <summary>
        /// Passes "WebsiteAuditorProcess" to the base module along with the database session and
        /// logger, then maps the routes.
        /// </summary>
        public WebsiteAuditorProcessModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorProcess")
        {

            _websiteAuditorManager = Application.WebsiteAuditorManager;

            // Every route is registered as GET, including the ones that change or delete crawls,
            // so all actions are triggered by plain GET requests.
            Get["/GetWebsiteAuditorProgressStatistics"] = GetWebsiteAuditorProgressStatistics;
            Get["/Delete"] = DeleteJob;
            Get["/Queue"] = Queue;
            Get["/QueueCount"] = QueueCount;
            Get["/Pause"] = Pause;
            Get["/Resume"] = Resume;
            Get["/Cancel"] = Cancel;
            Get["/Start"] = Start;
            Get["/HasWebsiteAuditInProgress"] = HasWebsiteAuditInProgress;
        }

        /// <summary>
        /// Returns statistics for the crawl named by websiteAuditCrawlId. It tries the cache, then
        /// the statistics persisted on the crawl, and finally builds a fresh object from the
        /// crawl's progress flags. Any exception, or an unknown crawl, produces a JSON false, which
        /// the client reads as "do not retry".
        /// </summary>
        private Response GetWebsiteAuditorProgressStatistics(dynamic o)
        {
            // While the flag is set, this instance answers false at once without touching the
            // cache or database.
            if (_fetching)
            {
                return Response.AsJson(false);
            }

            // Set before the try block, so the exception and not-found paths also leave it set.
            _fetching = true;

            try
            {
                // Establish the crawl
                var crawlId = Request.Query["websiteAuditCrawlId"];
                // The dynamic query value is compared against null, zero and the literal text
                // "undefined", so a call like ?websiteAuditCrawlId=undefined from a client without
                // an id gets 400.
                if (crawlId == null || crawlId == 0 || crawlId == "undefined")
                {
                    return new Response { StatusCode = HttpStatusCode.BadRequest };
                }

                // A cache hit returns straight away and skips both database sessions.
                WebsiteAuditorProcessStatistics statistics = WebsiteAuditorProcessStatisticsCache.Get((long)crawlId);

                if (statistics != null)
                {
                    return Response.AsJson(statistics);
                }

                // Retrieve the crawl in it's current state
                WebsiteAuditCrawl crawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(crawlId));

                if (crawl != null)
                {
                    // When statistics were already serialized on the crawl, they are returned
                    // exactly as stored and placed in the cache. No stage list is rebuilt for this
                    // crawl.
                    if (!string.IsNullOrEmpty(crawl.SerializedJobProcessStatistics))
                    {
                        statistics = JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(
                            crawl.SerializedJobProcessStatistics);

                        WebsiteAuditorProcessStatisticsCache.Update(crawlId, statistics, false);

                        return Response.AsJson(statistics);
                    }

                    // Must run before ProcessDatabaseSession is queried below, since that query
                    // reads through the session prepared for this crawl.
                    SetProcessDatabaseSession(crawl);

                    // Counts crawl log entries at the crawl's current depth; these feed the
                    // CrawledLog initialisation below.
                    var crawlLogStatistics = ProcessDatabaseSession.Query(
                        new CrawlLogCountsQuuery(CrawledLog.CurrentCrawlDepth(crawl)));

                    // The thread limit from the crawl settings sizes the CrawledLog and is also
                    // copied into ProcessesPerMinute.
                    statistics = new WebsiteAuditorProcessStatistics
                    {
                        WebsiteAuditCrawlId = crawl.Id,
                        Completion = crawl.ProcessCompletion,
                        ProcessesPerMinute = crawl.Settings.MaximumNumberThreads,
                        CrawledLog = new CrawledLog(crawl.Settings.MaximumNumberThreads)
                    };

                    // Fills the new CrawledLog from the counts fetched above.
                    statistics.CrawledLog.Init(crawlLogStatistics);

                    statistics.JobStatus = crawl.Status.ToString();

                    statistics.ProcessStatistics = new List<ProcessStatistics>();

                    // Each enabled stage follows the same pattern. Complete adds an entry at 100,
                    // Running adds one at 50 and copies JobStatus into Log, and any other state
                    // adds nothing. Example: website crawl complete, sitemaps running, URL lists
                    // disabled gives two entries, "Crawl Progress" at 100 and "XML Sitemaps" at
                    // 50, with Log equal to the status text.
                    if (crawl.Settings.CrawlWebsite)
                    {
                        if (crawl.WebsiteAuditProgress.Crawl == WebsiteAuditProgressState.Complete)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(WebsiteAuditorCrawlProcess).Name,
                                Description = "Crawl Progress",
                                Completion = 100,
                                IsComplete = true,
                                IsStarted = true
                            });
                        }
                        else if (crawl.WebsiteAuditProgress.Crawl == WebsiteAuditProgressState.Running)
                        {
                            // The 50 is a fixed value marking a running stage, not measured
                            // progress.
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(WebsiteAuditorCrawlProcess).Name,
                                Description = "Crawl Progress",
                                Completion = 50,
                                IsComplete = false,
                                IsStarted = true
                            });
                            // Log is set by every running stage, so with several stages running it
                            // still holds the single job status text.
                            statistics.Log = statistics.JobStatus;
                        }
                    }

                    // Sitemap stage, reported only when sitemap crawling is enabled in the
                    // settings.
                    if (crawl.Settings.CrawlSitemaps)
                    {
                        if (crawl.WebsiteAuditProgress.XmlSitemaps == WebsiteAuditProgressState.Complete)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(XmlSitemapCrawlProcess).Name,
                                Description = "XML Sitemaps",
                                Completion = 100,
                                IsComplete = true,
                                IsStarted = true
                            });
                        }
                        else if (crawl.WebsiteAuditProgress.XmlSitemaps == WebsiteAuditProgressState.Running)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(XmlSitemapCrawlProcess).Name,
                                Description = "XML Sitemaps",
                                Completion = 50,
                                IsComplete = false,
                                IsStarted = true
                            });
                            statistics.Log = statistics.JobStatus;
                        }
                    }

                    // URL list stage, reported only when URL list crawling is enabled.
                    if (crawl.Settings.CrawlUrlList)
                    {
                        if (crawl.WebsiteAuditProgress.UrlList == WebsiteAuditProgressState.Complete)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(UrlListCrawlProcess).Name,
                                Description = "URL Lists",
                                Completion = 100,
                                IsComplete = true,
                                IsStarted = true
                            });
                        }
                        else if (crawl.WebsiteAuditProgress.UrlList == WebsiteAuditProgressState.Running)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(UrlListCrawlProcess).Name,
                                Description = "URL Lists",
                                Completion = 50,
                                IsComplete = false,
                                IsStarted = true
                            });
                            statistics.Log = statistics.JobStatus;
                        }
                    }
                    

                    // Google Analytics stage, gated by its setting.
                    if (crawl.Settings.CrawlGoogleAnalytics)
                    {
                        if (crawl.WebsiteAuditProgress.GoogleAnalytics == WebsiteAuditProgressState.Complete)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(GoogleAnalyticsCrawlProcess).Name,
                                Description = "Google Analytics",
                                Completion = 100,
                                IsComplete = true,
                                IsStarted = true
                            });
                        }
                        else if (crawl.WebsiteAuditProgress.GoogleAnalytics == WebsiteAuditProgressState.Running)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(GoogleAnalyticsCrawlProcess).Name,
                                Description = "Google Analytics",
                                Completion = 50,
                                IsComplete = false,
                                IsStarted = true
                            });
                            statistics.Log = statistics.JobStatus;
                        }
                    }

                    // Google Search Console stage, gated by its setting.
                    if (crawl.Settings.CrawlGoogleSearchConsole)
                    {
                        if (crawl.WebsiteAuditProgress.GoogleSearchConsole == WebsiteAuditProgressState.Complete)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(GoogleSearchConsoleCrawlProcess).Name,
                                Description = "Google Search Console",
                                Completion = 100,
                                IsComplete = true,
                                IsStarted = true
                            });
                        }
                        else if (crawl.WebsiteAuditProgress.GoogleSearchConsole == WebsiteAuditProgressState.Running)
                        {
                            statistics.ProcessStatistics.Add(new ProcessStatistics
                            {
                                Name = typeof(GoogleSearchConsoleCrawlProcess).Name,
                                Description = "Google Search Console",
                                Completion = 50,
                                IsComplete = false,
                                IsStarted = true
                            });
                            statistics.Log = statistics.JobStatus;
                        }
                    }

                    // Export building has no setting check, so it appears for every crawl once it
                    // is running or complete.
                    if (crawl.WebsiteAuditProgress.BuildingExports == WebsiteAuditProgressState.Complete)
                    {
                        statistics.ProcessStatistics.Add(new ProcessStatistics
                        {
                            Name = typeof(BuildExportsProcess).Name,
                            Description = "Building Exports",
                            Completion = 100,
                            IsComplete = true,
                            IsStarted = true
                        });
                    }
                    else if (crawl.WebsiteAuditProgress.BuildingExports == WebsiteAuditProgressState.Running)
                    {
                        statistics.ProcessStatistics.Add(new ProcessStatistics
                        {
                            Name = typeof(BuildExportsProcess).Name,
                            Description = "Building Exports",
                            Completion = 50,
                            IsComplete = false,
                            IsStarted = true
                        });
                        statistics.Log = statistics.JobStatus;
                    }

                    // Report building is likewise ungated and is listed under the
                    // BuildAuditStatisticProcess type as "Processing Audit Data".
                    if (crawl.WebsiteAuditProgress.BuildingReports == WebsiteAuditProgressState.Complete)
                    {
                        statistics.ProcessStatistics.Add(new ProcessStatistics
                        {
                            Name = typeof(BuildAuditStatisticProcess).Name,
                            Description = "Processing Audit Data",
                            Completion = 100,
                            IsComplete = true,
                            IsStarted = true
                        });
                    }
                    else if (crawl.WebsiteAuditProgress.BuildingReports == WebsiteAuditProgressState.Running)
                    {
                        statistics.ProcessStatistics.Add(new ProcessStatistics
                        {
                            Name = typeof(BuildAuditStatisticProcess).Name,
                            Description = "Processing Audit Data",
                            Completion = 50,
                            IsComplete = false,
                            IsStarted = true
                        });
                        statistics.Log = statistics.JobStatus;
                    }

                    // Caching the built object lets later requests for the same crawl return at
                    // the cache lookup above without rebuilding.
                    WebsiteAuditorProcessStatisticsCache.Update(crawlId, statistics, false);

                    return Response.AsJson(statistics);
                }
            }
            catch
            {
                
            }

            // Instruct the client not to retry if we cannot establish a crawl
            return Response.AsJson(false);
        }

        /// <summary>
        /// Returns true when the manager reports that an audit cannot start with the requested
        /// thread count. With no manager, the answer is false.
        /// </summary>
        private Response HasWebsiteAuditInProgress(dynamic o)
        {
            if (_websiteAuditorManager == null)
            {
                return Response.AsJson(false);
            }

            // The thread count the client intends to use; the query value is cast directly to int.
            int maxNumberOfThreads = (int)Request.Query["maxNumberOfThreads"];

            // The negation turns "can start" into "in progress". For example, a manager refusal
            // gives true, meaning an audit is already occupying capacity.
            var canStart = !_websiteAuditorManager.CanStartAudit(maxNumberOfThreads);

            return Response.AsJson(canStart);
        }

        /// <summary>
        /// Casts id to long, asks the manager to pause that audit, and answers 200.
        /// </summary>
        private Response Pause(dynamic o)
        {
            var id = (long)Request.Query["id"];

            _websiteAuditorManager.PauseAudit(id);

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Marks the audit Queued and saves that status before handing it to the manager to start.
        /// </summary>
        private Response Start(dynamic o)
        {
            var id = Request.Query["id"];

            // Same id rejection rule as the statistics endpoint: missing, zero or "undefined"
            // gives 400.
            if (id == null || id == 0 || id == "undefined")
            {
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }

            // Get the Audit
            WebsiteAuditCrawl audit = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(id));
            audit.Status = WebsiteAuditorStatus.Queued;

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlStatusCommand(audit));

            _websiteAuditorManager.StartAudit(audit);

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Only records ResumeRequested in the database; the manager is not called here, so the
        /// actual resume depends on whatever later reads that status.
        /// </summary>
        private Response Resume(dynamic o)
        {
            var id = Request.Query["id"];

            if (id == null || id == 0 || id == "undefined")
            {
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }

            // Get the Audit
            WebsiteAuditCrawl audit = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(id));
            audit.Status = WebsiteAuditorStatus.ResumeRequested;

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlStatusCommand(audit));

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Casts id to long and passes it to the manager's cancel; answers 200.
        /// </summary>
        private Response Cancel(dynamic o)
        {
            var id = (long)Request.Query["id"];

            _websiteAuditorManager.CancelAudit(id);

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// Returns the number of queued crawls as a JSON string, for example "3", rather than as a
        /// number.
        /// </summary>
        private Response QueueCount(dynamic o)
        {
            var count = MainDatabaseSession.Query(new FetchWebsiteAuditCrawlQueueQuery());
            return Response.AsJson(count.Count().ToString());
        }

        /// <summary>
        /// Projects each queued crawl into an anonymous object for the client, giving the status as
        /// its integer value.
        /// </summary>
        private Response Queue(dynamic o)
        {
            var queue = MainDatabaseSession.Query(new FetchWebsiteAuditCrawlQueueQuery());

            var result = new List<dynamic>();
            foreach (var queueItem in queue)
            {
                // The label is built from the crawl URL, for example "Website Audit for " followed
                // by the site address.
                var crawlLabel = "Website Audit for " + queueItem.Url;
                result.Add(new
                {
                    Id = queueItem.Id,
                    CrawlStatus = (int)queueItem.Status,
                    CrawlLabel = crawlLabel,
                    CrawlCreated = queueItem.Created.ToShortDateString(),
                    CrawlProcessCompletion = queueItem.ProcessCompletion
                });
            }

            return Response.AsJson(result);
        }

        /// <summary>
        /// Validates the id with the same rule as Start and Resume, then runs the delete command
        /// against the main database and answers 200.
        /// </summary>
        private Response DeleteJob(dynamic o)
        {
            var id = Request.Query["id"];

            if (id == null || id == 0 || id == "undefined")
            {
                return new Response { StatusCode = HttpStatusCode.BadRequest };
            }

            MainDatabaseSession.Execute(new DeleteWebsiteAuditCrawlCommand(id));

            return new Response { StatusCode = HttpStatusCode.OK };
        }
    }
}
