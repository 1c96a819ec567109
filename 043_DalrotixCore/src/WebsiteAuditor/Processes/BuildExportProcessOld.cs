/*
 * Generates a website audit's export files one after another on a background task, and blocks the
 * caller until the sequence ends. Process checks that a crawl was supplied, marks the crawl's
 * BuildingExports state as Running, then passes each export to DoCommand, testing the cancellation
 * token between exports. DoCommand skips an export when its configuration flag is off or the crawl
 * already records its stage as completed, so a rerun resumes after the last finished export. Each
 * finished stage is added to the crawl's progress and saved through UpdateWebsiteCrawl. Process
 * sets _websiteAuditCrawl and _crawledLog, which the helper methods read, so it must run before
 * them.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Exports;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    internal class BuildExportProcessOld : InlineProcess
    {
        /// <summary>
        /// Stored but not read anywhere in this class.
        /// </summary>
        private readonly Application _application;
        private readonly ChromeClient _chromeClient;
        /// <summary>
        /// Supplies the flags that gate the optional exports: resources, links, cookies, XML
        /// sitemap, international and AMP.
        /// </summary>
        private readonly IWebsiteAuditorConfiguration _configuration;
        private readonly WebsiteAuditorCrawlerScheduler _scheduler;

        /// <summary>
        /// Assigned only inside the background task in Process. It stays null until then, and also
        /// when Process returns early for a null crawl.
        /// </summary>
        private CrawledLog _crawledLog;
        private WebsiteAuditCrawl _websiteAuditCrawl;

        public BuildExportProcessOld(Application application, ChromeClient chromeClient, IWebsiteAuditorConfiguration configuration, WebsiteAuditorCrawlerScheduler scheduler, ILogger auditLogger)
            : base("Building Exports", auditLogger)
        {
            _application = application;
            _chromeClient = chromeClient;
            _configuration = configuration;
            _scheduler = scheduler;

            // Marks this step as a report-building process rather than a crawling one.
            ProcessType = ProcessType.Report;
        }

        public override void Interrupt()
        {
        }

        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            _websiteAuditCrawl = websiteAuditCrawl;

            // The status text and crawl count are set before the null check, so the crawled log
            // shows this step even when it cannot start.
            crawledLog.Log = "Building Exports";
            crawledLog.SyncCrawlCount();

            // The scheduler may be null, hence the null-conditional call. It is cleared before the
            // crawl is checked.
            _scheduler?.Clear();

            if (_websiteAuditCrawl == null)
            {
                crawledLog.Log = "Error Building Exports";
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();

            // Both Task.Run and Wait take the token. A token cancelled before the task starts
            // stops it from running. Wait throws OperationCanceledException if the token is
            // cancelled while waiting, and that exception is not caught here, so it reaches the
            // caller and the timing log below is skipped.
            Task
                .Run(() =>
                    {
                        // Exceptions raised by the steps inside are logged and swallowed, so Wait
                        // never sees them. If one occurs outside DoCommand, for example in
                        // UpdateWebsiteCrawl, BuildingExports stays Running and
                        // ProcessScheduler.Finished is not called.
                        try
                        {
                            Log(_websiteAuditCrawl, "Building Exports");
                            // On a full run the counter advances 15 times: once here and once for
                            // each of the 14 DoCommand calls.
                            IncrementAndUpdateProgressCounter();

                            _crawledLog = crawledLog;

                            // Saving the Running state before any export starts means a crash
                            // partway through leaves the crawl marked as in progress.
                            _websiteAuditCrawl.WebsiteAuditProgress.BuildingExports = WebsiteAuditProgressState.Running;
                            UpdateWebsiteCrawl();

                            // Each cancellation check returns without marking the stage Complete.
                            // Exports already finished keep their recorded stages, so a later run
                            // skips them.
                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("InternalUrlsExport", "Building Internal Urls Export", () =>
                            {
                                // Each export follows the same pattern. It is built with the
                                // logger, the crawl and the per-process database session, and its
                                // UpdateMessage event is wired to the audit log before Generate
                                // runs, so progress messages appear while the export is built.
                                var command = new InternalUrlsExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Runs only when the configuration's ResourceAnalysis flag is set.
                            // Otherwise DoCommand returns at once but still advances the progress
                            // counter.
                            DoCommand("ResourcesExport", "Building Page Resources Export", () =>
                            {
                                var command = new ResourcesExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.ResourceAnalysis);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("IndexationExport", "Building Indexation Export", () =>
                            {
                                var command = new IndexationExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Gated by the configuration's LinkAnalysis flag.
                            DoCommand("LinkExport", "Building Link Export", () =>
                            {
                                var command = new LinkExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.LinkAnalysis);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("ExternalExport", "Building External URL Export", () =>
                            {
                                var command = new ExternalExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Gated by DoFrontEndAudit rather than by a cookie-specific flag.
                            DoCommand("CookieExport", "Building Cookie Export", () =>
                            {
                                var command = new CookieExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.DoFrontEndAudit);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("OnPageExport", "Building Onpage Export", () =>
                            {
                                var command = new OnPageExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("RedirectExport", "Building Redirects Export", () =>
                            {
                                var command = new RedirectExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("InsecureContentExport", "Insecure Content Export", () =>
                            {
                                var command = new InsecureContentExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("DuplicateContentExport", "Building Duplicate Content Export", () =>
                            {
                                var command = new DuplicateContentExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            });

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Gated by the configuration's CrawlSitemaps flag.
                            DoCommand("XmlSitemapExport", "Building XML Sitemap Export", () =>
                            {
                                var command = new XmlSitemapExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.CrawlSitemaps);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            DoCommand("InternationalExport", "Building International Export", () =>
                            {
                                var command = new InternationalExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.InternationalAnalysis);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }
                            DoCommand("AmpExport", "Building AMP Export", () =>
                            {
                                var command = new AmpExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, _configuration.CrawlAmpUrls);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // Unlike the other gates, this one comes from the crawl's own settings
                            // rather than the auditor configuration. Either Google Analytics or
                            // Search Console being enabled is enough to run it.
                            var doSearchTrafficExport = _websiteAuditCrawl.Settings.DoGoogleAnalytics || _websiteAuditCrawl.Settings.DoGoogleSearchConsole;

                            DoCommand("SearchTrafficExport", "Building Organic Search Traffic Export", () =>
                            {
                                var command = new SearchTrafficExport(Logger, _websiteAuditCrawl, ProcessDatabaseSession);
                                command.UpdateMessage += SendProcessUpdateMessage;
                                command.Generate(_websiteAuditCrawl);
                            }, doSearchTrafficExport);

                            if (CancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // This point is reached even when individual exports failed, because
                            // DoCommand swallows their exceptions. Only cancellation or an error
                            // outside DoCommand prevents the stage being marked Complete.
                            _websiteAuditCrawl.WebsiteAuditProgress.BuildingExports = WebsiteAuditProgressState.Complete;
                            UpdateWebsiteCrawl();

                            ProcessScheduler.Finished();

                            Log(_websiteAuditCrawl, "Finished Building Exports");
                        }
                        catch (Exception ex)
                        {
                            Logger?.Error(ex, "An error occurred whilst generating export files.");
                        }
                    },
                    CancellationToken)
                .Wait(CancellationToken);

            sw.Stop();
            // The elapsed milliseconds include the time spent waiting on the background task.
            Logger.Debug($"BuildExportsProcess took {sw.Elapsed.TotalMilliseconds} to analyze.");
        }

        /// <summary>
        /// Runs one named export step. stage is the key recorded in the crawl's progress, and
        /// executeProcess false skips the work. Every call in this class leaves ignoreStageCheck
        /// false, so completed stages are always skipped. For example, with LinkAnalysis off, the
        /// LinkExport call returns at the executeProcess test, and the finally block still counts
        /// it and logs its time.
        /// </summary>
        private void DoCommand(string stage, string commandTitle, Action action, bool executeProcess = true, bool ignoreStageCheck = false)
        {
            // This cancellation check sits outside the try block. An early return here therefore
            // neither advances the counter nor logs a timing.
            if (CancellationToken.IsCancellationRequested)
            {
                return;
            }

            var sw = Stopwatch.StartNew();

            try
            {
                if (!executeProcess)
                {
                    return;
                }

                // The stage string must match the one recorded below. Renaming it makes crawls
                // that completed the stage under the old name run the export again.
                if (!ignoreStageCheck && _websiteAuditCrawl.WebsiteAuditProgress.HasCompletedStage(stage))
                {
                    return;
                }

                Log(_websiteAuditCrawl, commandTitle);
                action();

                // The stage is recorded only if the action did not throw. A failed export is
                // logged, left unrecorded, and retried on the next run, while the exports after it
                // still run.
                _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(stage);
                UpdateWebsiteCrawl();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error in {commandTitle}");
            }
            finally
            {
                // Runs on every path past the cancellation check: skipped, completed or failed.
                // This keeps the progress count in step with the number of stages.
                IncrementAndUpdateProgressCounter();

                sw.Stop();
                Logger.Debug($"{commandTitle} took {sw.Elapsed.TotalMilliseconds} to analyze.");
            }
        }

        /// <summary>
        /// Matches the exports' UpdateMessage signature. Only the message text goes to the audit
        /// log; completion, processed and total are dropped.
        /// </summary>
        private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
        {
            Log(_websiteAuditCrawl, message);
        }

        public override object GetProgressState()
        {
            // Returns null before Process has reached the background task.
            return _crawledLog;
        }

        public override void Cancel()
        {
            // Delegates to the process scheduler. Interrupt and Dispose do nothing.
            ProcessScheduler.Cancel();
        }

        public override void Dispose()
        {
        }

        public override IProcessScheduler GetProcessScheduler()
        {
            return DefaultProcessScheduler(17);
        }

        public void UpdateWebsiteCrawl()
        {
            // Saves the whole crawl, including its progress stages, through the main database
            // session, while the exports themselves use the per-process session.
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
        }

        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }
    }
}
