/*
 * Runs one website audit crawl as a Processor, from setup through to the final saved results.
 * OnInitialize loads the audit record and fetches a configuration from the license client, then
 * overwrites much of that configuration with the crawl's own settings. It also restores the crawl
 * log from any saved statistics and writes the crawl to the main database. AddProcesses then
 * builds the robots.txt rules, reloads parsed stylesheets and scripts, and queues only the stages
 * whose progress is not yet Complete. OnStart, OnFinish and OnComplete update status, counts, the
 * stop reason and data sizes in both databases. The shared fields _configuration, _scheduler,
 * _robotsDotText and CrawledLog are set during initialization and AddProcesses, which dereferences
 * _configuration and CrawledLog and so relies on OnInitialize having set them first.
 */
using Newtonsoft.Json;
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Common.Extensions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Html;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Processes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Web;

namespace Dalrotix.Core.WebsiteAuditor
{
    /// <summary>
    /// Keeps the per-crawl configuration, scheduler, robots rules and license client in fields so
    /// the lifecycle overrides can share them; OnComplete drops the scheduler, robots rules and
    /// crawl log at the end so a later run rebuilds them.
    /// </summary>
    internal class WebsiteAuditor : Processor
    {
        /// <summary>
        /// Created in AddProcesses and handed to every queued process; OnComplete calls Finished on
        /// it and then sets it to null.
        /// </summary>
        private WebsiteAuditorCrawlerScheduler _scheduler;
        /// <summary>
        /// Built by GetRobotsDotText and passed to the crawl-source processes; the report-building
        /// and export processes do not receive it.
        /// </summary>
        private SchedulerRobotsDotText _robotsDotText;

        /// <summary>
        /// Fetched from the license client in OnInitialize and then overwritten property by
        /// property from the crawl settings; it stays null when that fetch throws.
        /// </summary>
        private IWebsiteAuditorConfiguration _configuration;

        /// <summary>
        /// Resolved from the IoC container in OnInitialize and used again by UpdateWebsiteAuditLog
        /// and OnComplete, where calls on it are wrapped in try/catch.
        /// </summary>
        private ILicenseClient _licenseClient;
        /// <summary>
        /// Single-shot timer whose Elapsed handler re-arms it; because every use goes through the
        /// null-conditional operator, it has no effect while it is null.
        /// </summary>
        private Timer _websiteAuditLogUpdater;

        /// <summary>
        /// Passes everything to the Processor base and keeps no state of its own; the fields are
        /// filled later by OnInitialize and AddProcesses.
        /// </summary>
        public WebsiteAuditor(
            WebsiteAuditCrawl websiteAuditCrawl,
            Application application,
            SubscriptionLicense license,
            IMainDatabaseSession mainDatabaseSession,
            IProcessDatabaseSession processDatabaseSession,
            IAuditLogger auditLogger)
            : base(websiteAuditCrawl, application, license, mainDatabaseSession, processDatabaseSession, auditLogger)
        {
            
        }

        /// <summary>
        /// Shared by the Cancel, Pause, Stop, Dispose and OnComplete paths. Setting the field to
        /// null afterwards means a second call only clears the parser and skips the timer.
        /// </summary>
        private void StopAndDisposeAuditTimers()
        {
            // HtmlLinkParser.Instance is process-wide state, so it is cleared on every way out of
            // the audit and not only when the timer exists.
            HtmlLinkParser.Instance.Clear();

            _websiteAuditLogUpdater?.Stop();
            _websiteAuditLogUpdater?.Dispose();
            _websiteAuditLogUpdater = null;
        }

        /// <summary>
        /// Sends the crawl's current state to the license server. Every exception is swallowed,
        /// including one raised when _licenseClient is null, so the completion steps after it still
        /// run if the server cannot be reached.
        /// </summary>
        private void UpdateWebsiteAuditLog()
        {
            try
            {                
                _licenseClient.UpdateWebsiteAuditLog(WebsiteAuditCrawl);
            }
            catch
            {
            }
        }

        /// <summary>
        /// AutoReset is false, so the timer raises Elapsed once per Start; WebsiteAuditLogUpdater
        /// decides whether to arm it again.
        /// </summary>
        private void InitializeAuditTimers()
        {
            _websiteAuditLogUpdater = new Timer
            {
                Interval = 300000, // 5 minutes
                AutoReset = false
            };
            _websiteAuditLogUpdater.Elapsed += WebsiteAuditLogUpdater;
        }

        /// <summary>
        /// Re-arms the single-shot timer only while the crawl status is Running. Once the status
        /// becomes anything else, the timer stays stopped.
        /// </summary>
        private void WebsiteAuditLogUpdater(object sender, ElapsedEventArgs e)
        {
            if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Running)
            {
                return;
            }
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Running)
            {
                _websiteAuditLogUpdater?.Start();
            }
        }

        /// <summary>
        /// The two null checks return early after logging and do not mark the crawl as errored.
        /// Only the license and configuration failures further down call MarkAuditAsErrored.
        /// </summary>
        internal override void OnInitialize()
        {
            if (WebsiteAuditCrawl == null)
            {
                Logger.Fatal(new Exception("WebsiteAuditCrawl is NULL in WebsiteAuditor OnInitialize"),
                             "WebsiteAuditCrawl is NULL in WebsiteAuditor OnInitialize");
                return;
            }

            // Loads the parent audit from the main database by the crawl's WebsiteAuditId; the
            // rest of the method depends on it being non-null.
            WebsiteAudit = MainDatabaseSession.Query<WebsiteAudit>(
                new GetWebsiteAuditQuery(WebsiteAuditCrawl.WebsiteAuditId));

            if (WebsiteAudit == null)
            {
                Logger.Fatal(new Exception("WebsiteAudit is NULL in WebsiteAuditor OnInitialize"),
                             "WebsiteAudit is NULL in WebsiteAuditor OnInitialize");
                return;
            }

            // A crawl being resumed still carries the reason from its last stop, so that reason is
            // cleared before it starts running again.
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ResumeRequested ||
                WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Resuming)
            {
                //clear stopped reason
                MainDatabaseSession.Execute(new RemoveReasonForStopCommand(WebsiteAuditCrawl));
            }

            // These static helpers keep state across crawls in the same process, so they are reset
            // before the new crawl touches any HTML.
            SqlBuilder.Clear();
            HtmlTemplateClassifier.Init();
            HtmlUtilities.SetHttpEncoder(null);


            // The incoming status is captured before being overwritten with Initializing, because
            // the saved-statistics branch below uses it to choose between "Resuming" and
            // "Starting".
            var previousStatus = WebsiteAuditCrawl.Status;
            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Initializing;
            UpdateWebsiteAuditCrawl();

            // set up the database
            ProcessDatabaseSession.Migrate();
            // Copies the log id onto the settings before it can be replaced by the server-assigned
            // id further down.
            WebsiteAuditCrawl.Settings.WebsiteAuditLogId = WebsiteAuditCrawl.WebsiteAuditLogId;

            // A log id of 0 is treated as a new audit and tags one event per enabled feature. Any
            // other value tags only "Resumed Audit". Exactly one of the JavaScript and
            // Non-JavaScript events is always added for a new audit.
            if (WebsiteAuditCrawl.WebsiteAuditLogId == 0)
            {
                // Tag audit type
                Application.AddUserEvent("Started Audit");
                if (WebsiteAuditCrawl.Settings.DoSampleCrawl)
                {
                    Application.AddUserEvent("Sample Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoAmpAnalysis)
                {
                    Application.AddUserEvent("AMP Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoGoogleAnalytics)
                {
                    Application.AddUserEvent("Google Analytics Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoGoogleSearchConsole)
                {
                    Application.AddUserEvent("Google Search Console Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
                {
                    Application.AddUserEvent("International Audit");
                }
                if (WebsiteAuditCrawl.Settings.CrawlerType == CrawlerType.NonJavascript)
                {
                    Application.AddUserEvent("Non-JavaScript Audit");
                }
                else
                {
                    Application.AddUserEvent("JavaScript Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoResourceAnalysis)
                {
                    Application.AddUserEvent("Page Resources Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoSitemapAnalysis)
                {
                    Application.AddUserEvent("XML Sitemap Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoSchema)
                {
                    Application.AddUserEvent("Schema Audit");
                }
                if (WebsiteAuditCrawl.Settings.DoFrontend)
                {
                    Application.AddUserEvent("Performance and Mobile Audit");
                }
            }
            else
            {
                Application.AddUserEvent("Resumed Audit");
            }

            // When the settings have no URL of their own, they take the crawl's URL, so later code
            // can read Settings.Url without a fallback.
            if (WebsiteAuditCrawl.Settings.Url.IsNullOrEmpty())
            {
                WebsiteAuditCrawl.Settings.Url = WebsiteAuditCrawl.Url;
            }

            // get configuration from server using a license key
            try
            {
                // Any exception from resolving the client or fetching the configuration is logged,
                // the crawl is marked errored and initialization stops there.
                _licenseClient = IoC.Resolve<ILicenseClient>();
                _configuration = _licenseClient.GetWebsiteAuditorConfiguration(WebsiteAuditCrawl, 0);
            }
            catch(Exception ex)
            {
                Logger.Fatal(ex, $"Audit not started. Could not validate license or connect to license server. [{WebsiteAuditCrawl.Id}] {WebsiteAuditCrawl.Url}");
                MarkAuditAsErrored();
                return;
            }

            // A null configuration is handled like a failed fetch but without a log entry.
            if (_configuration == null)
            {
                MarkAuditAsErrored();
                return;
            }

            // With the "Custom" option selected, an empty custom page agent or robots agent falls
            // back to the built-in interned strings; each of the two falls back on its own.
            if (WebsiteAuditCrawl.Settings.UserAgentString == "Custom")
            {
                _configuration.UserAgentString = WebsiteAuditCrawl.Settings.CustomUserAgent.IsNotNullOrEmpty() ? WebsiteAuditCrawl.Settings.CustomUserAgent : string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/77.0.3835.0 Safari/537.36 (compatible; Dalrotix/1.1; +https://crawler.example)");
                _configuration.RobotsDotTextUserAgentString = WebsiteAuditCrawl.Settings.CustomBotUserAgent.IsNotNullOrEmpty() ? WebsiteAuditCrawl.Settings.CustomBotUserAgent : string.Intern("dalrotix");
            }

            //Tell the crawl which log to use
            WebsiteAuditCrawl.WebsiteAuditLogId = _configuration.WebsiteAuditLogId;
            // Persists the log id that came back with the server configuration, so the crawl
            // record in the main database points at that log.
            MainDatabaseSession.Execute(
                new UpdateWebsiteAuditCrawlLogIdCommand(WebsiteAuditCrawl));

            // Modularize the javascript audit
            _configuration.DoTechnologiesAudit = WebsiteAuditCrawl.Settings.DoTechnologies;

            // GA Audit
            _configuration.GoogleAnalyticsUrlLimit = WebsiteAuditCrawl.Settings.GoogleAnalyticsUrlLimit;
            // The same limits are written both to the flat properties and to the nested settings
            // objects, so readers of either one see matching values.
            _configuration.GoogleSearchConsoleUrlLimit = WebsiteAuditCrawl.Settings.GoogleSearchConsoleUrlLimit;

            _configuration.GoogleAnalyticsSettings.UrlLimit = WebsiteAuditCrawl.Settings.GoogleAnalyticsUrlLimit;
            _configuration.GoogleSearchConsoleSettings.UrlLimit = WebsiteAuditCrawl.Settings.GoogleSearchConsoleUrlLimit;

            _configuration.EnableCookies = WebsiteAuditCrawl.Settings.RequiresCookies;
            _configuration.SaveDisallowedUrls = WebsiteAuditCrawl.Settings.DoSaveDisallowedUrls;

            //11091
            if (WebsiteAuditCrawl.Settings.AuditType == WebsiteAuditType.Sample)
            {
                // Sample audits replace the maximum crawl depth with the server's sample-crawl
                // depth; every other audit type keeps the depth from the configuration.
                _configuration.MaxCrawlDepth = _configuration.SampleCrawlMaximumCrawlDepth;
            }

            // 8293 override any tables that have been disabled in the configuration
            DocumentClearer.ParseTables = WebsiteAuditCrawl.Settings.ParseTables ?? true;

            // Both this value and ParseTables above treat a null setting as true, so crawls saved
            // without these settings parse tables and block tracking scripts.
            _configuration.BlockThirdPartyTrackingScripts = WebsiteAuditCrawl.Settings.BlockThirdPartyTrackingScripts ?? true;

            // 5664 block Hubspot platform if user wants it blocked
            BlockThirdPartyPlatforms();

            // Plain copies from the crawl settings; each one replaces whatever the server
            // configuration held for that property.
            _configuration.IsFormsAuthenticationEnabled = WebsiteAuditCrawl.Settings.IsFormsAuthentication;
            _configuration.CrawlUrlList = WebsiteAuditCrawl.Settings.CrawlUrlList;
            _configuration.CrawlGoogleAnalytics = WebsiteAuditCrawl.Settings.CrawlGoogleAnalytics;
            _configuration.CrawlGoogleSearchConsole = WebsiteAuditCrawl.Settings.CrawlGoogleSearchConsole;
            _configuration.CrawlSitemaps = WebsiteAuditCrawl.Settings.CrawlSitemaps;
            _configuration.CrawlWebsite = WebsiteAuditCrawl.Settings.CrawlWebsite;
            _configuration.UrlListFiles = WebsiteAuditCrawl.Settings.UrlListFiles;
            _configuration.EntireSiteIsAmp = WebsiteAuditCrawl.Settings.EntireSiteIsAmp;
            _configuration.XmlSitemapFiles = WebsiteAuditCrawl.Settings.XmlSitemapFiles;
            // content
            _configuration.ContentAreaDomSelector = WebsiteAuditCrawl.Settings.ContentDomSelector;
            _configuration.ShouldCrawlParameters = WebsiteAuditCrawl.Settings.CrawlParameters;
            _configuration.ShouldCrawlSrcsets = WebsiteAuditCrawl.Settings.CrawlImageSrcsets;
            _configuration.IncludedParameters = WebsiteAuditCrawl.Settings.IncludedParameters;
            _configuration.AcceptsHeadRequests = WebsiteAuditCrawl.Settings.AcceptsHeadRequests;
            _configuration.IsStagingSite = WebsiteAuditCrawl.Settings.StagingSite;
            _configuration.CrawlNoindexedUrls = WebsiteAuditCrawl.Settings.AuditNoindexedUrls;
            _configuration.ContentExtractionItems = WebsiteAuditCrawl.Settings.ContentExtractionItems;
            _configuration.RewriteStagingCanonicalUrls = WebsiteAuditCrawl.Settings.RewriteStagingCanonicalUrls;
            _configuration.HttpAuthType = WebsiteAuditCrawl.Settings.HttpAuthType;

            // The content search items are built by the settings object itself and not copied
            // field by field like the values around them.
            _configuration.ContentSearchItems = WebsiteAuditCrawl.Settings.GetContentSearchItems(true);

            //Structured Data
            _configuration.DoStructuredData =  WebsiteAuditCrawl.Settings.DoSchema;

            // stylesheets
            _configuration.KeepStyleSheetQueryStringParams = WebsiteAuditCrawl.Settings.KeepStyleSheetQueryStringParams;
            _configuration.KeepJavaScriptQueryStringParams = WebsiteAuditCrawl.Settings.KeepJavaScriptQueryStringParams;
            
            // Browser resources are loaded if any of these flags is set. The flags are read as
            // they stand at this point, so the non-JavaScript overrides made later do not change
            // this result.
            _configuration.ChromeSettings.LoadBrowserResources = _configuration.ResourceAnalysis
                                                              || _configuration.IsFormsAuthenticationEnabled
                                                              || _configuration.DoFrontEndAudit
                                                              || _configuration.DoMobileAudit
                                                              || _configuration.ChromeSettings.DoScreenCapture
                                                              || WebsiteAuditCrawl.PreAuditResults.IsShopify;
            // canonical tags rewriting 
            _configuration.ParametersToRemove = WebsiteAuditCrawl.Settings.RewriteParametersToRemove;
            _configuration.RemoveAllParameters = WebsiteAuditCrawl.Settings.RewriteRemoveAllParameters;
            _configuration.LowerCaseUris = WebsiteAuditCrawl.Settings.RewriteLowerCaseUris;

            _configuration.IgnoredHints = WebsiteAuditCrawl.Settings.IgnoredHints;
            _configuration.UnIgnoredHints = WebsiteAuditCrawl.Settings.UnIgnoredHints;

            // The application-wide proxy is used only when the crawl has no proxy host and the
            // application has both a host and a port above 0. For example, an application host
            // with port 0 leaves the proxy unset.
            if (WebsiteAuditCrawl.Settings.ProxyHost.IsNullOrEmpty() && Application.Settings.ProxyHost.IsNotNullOrEmpty() &&
                Application.Settings.ProxyPort > 0)
            {
                _configuration.ProxyHost = Application.Settings.ProxyHost;
                _configuration.ProxyPort = Application.Settings.ProxyPort;
                _configuration.ProxyUsername = Application.Settings.ProxyUsername;
                _configuration.ProxyPassword = Application.Settings.ProxyPassword;
            }

            // Non-JavaScript crawls turn off these three audits whatever the server configuration
            // said.
            if (WebsiteAuditCrawl.Settings.CrawlerType == CrawlerType.NonJavascript)
            {
                _configuration.DoAccessibilityAudit = false;
                _configuration.DoCodeCoverageAudit = false;
                _configuration.DoFrontEndAudit = false;
            }

            // Saved statistics mean an earlier run is being continued. The cache is updated twice:
            // first with the new job status, and again after the crawl log has been rebuilt.
            if (!string.IsNullOrEmpty(WebsiteAuditCrawl.SerializedJobProcessStatistics))
            {
                //update the cache
                var stats =
                    JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(
                        WebsiteAuditCrawl.SerializedJobProcessStatistics);

                // Only ResumeRequested shows "Resuming"; a Resuming status that was captured
                // earlier still shows "Starting".
                if(previousStatus == WebsiteAuditorStatus.ResumeRequested)
                {
                    stats.JobStatus = "Resuming";
                }
                else
                {
                    stats.JobStatus = "Starting";
                }

                WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, stats, true);

                // Any failure while rebuilding the log is swallowed. CrawledLog may then be left
                // as whatever was assigned before the failure, and CreateCrawledLog below still
                // runs.
                try
                {
                    CrawledLog = stats.CrawledLog;

                    // Each item already in the restored log is added back to the queued set. The
                    // loop bound reads stats.CrawledLog, which is the same object as CrawledLog at
                    // this point.
                    for (int crawledIndex = 0; crawledIndex < stats.CrawledLog.Items.Count; crawledIndex++)
                    {
                        CrawledLogItem item = CrawledLog.Items[crawledIndex];
                        CrawledLog.AddQueuedItem(item);
                    }

                    stats.CrawledLog = CrawledLog;

                    WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, stats, true);
                }
                catch { }
                
            }
            else
            {
                // Show the user the audit has started
                InvokeUpdateStatusUpdate();
            }

            
            
            // Creates the log when none was restored; otherwise it only updates the rate cap on
            // the restored log.
            CreateCrawledLog();


            //12084 
            var totals = ProcessDatabaseSession.Query<CrawlLogCountsQuuery.CrawlCounts>(new CrawlLogCountsQuuery(CrawledLog.CurrentCrawlDepth(WebsiteAuditCrawl)));
            // Seeds the log with crawled and remaining counts from the process database at the
            // crawl's current depth.
            CrawledLog.Init(totals);

            //Setup the cookie jar
            CookieInfoJar = new CookieInfoJar(_configuration);
            // Builds the cookie jar from the configuration, then loads the cookies already stored
            // in the process database.
            CookieInfoJar.Fill(ProcessDatabaseSession);

            // The log is attached to the crawl and the old stop reason cleared before saving, so
            // the stored crawl reflects the fresh start.
            WebsiteAuditCrawl.CrawledLog = CrawledLog;
            WebsiteAuditCrawl.StoppedReason = null;
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));


            // Creates the URL hash index in the process database before any process that might
            // look up URLs by hash is queued.
            ProcessDatabaseSession.Execute(new CreateUrlHashIndexCommand());
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));
            
            // Recounts the audit's crawls from the main database instead of incrementing, so the
            // stored total matches the crawl rows.
            WebsiteAudit.NumberOfCrawls =
                MainDatabaseSession.Query<int>(new GetWebsiteAuditCrawlsCountQuery(WebsiteAudit.Id));

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(WebsiteAudit));

            // Mirrors the updated audit and crawl into the process database so both stores agree.
            SaveWebsiteAuditAndCrawlToAuditDatabase();
        }

        /// <summary>
        /// Marks the crawl as Errored. The stop reason names the license check whether the cause
        /// was an exception or a null configuration, and Started and Finished get the same
        /// timestamp.
        /// </summary>
        private void MarkAuditAsErrored()
        {
            Application.AddUserEvent("Audit Start Error");

            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
            WebsiteAuditCrawl.StoppedReason = "Could not validate license or connect to license server. ";
            WebsiteAuditCrawl.Started = DateTime.Now;
            WebsiteAuditCrawl.Finished = DateTime.Now;
            UpdateWebsiteAuditCrawl();
        }

        /// <summary>
        /// Example: a NonJavascript crawl with LimitUrlsPerSecond on and MaxUrlsPerSecondCount 5
        /// gives 5. If any of those three conditions fails, MaxConcurrentThreadCount is used
        /// instead. An existing log only has its MaxUrlsPerSecond replaced.
        /// </summary>
        private void CreateCrawledLog()
        {
            var maxConcurrency = _configuration.CrawlerType == CrawlerType.NonJavascript &&
                _configuration.LimitUrlsPerSecond &&
                _configuration.MaxUrlsPerSecondCount > 0
                ? _configuration.MaxUrlsPerSecondCount
                : _configuration.MaxConcurrentThreadCount;

            if(CrawledLog == null)
            {
                CrawledLog = new CrawledLog(maxConcurrency);
            }
            else
            {
                CrawledLog.MaxUrlsPerSecond = maxConcurrency;
            }
        }

        /// <summary>
        /// When the pre-audit detected the platform, a null setting defaults to blocking and an
        /// explicit value is used as given. When it was not detected, blocking is always off.
        /// </summary>
        private void BlockThirdPartyPlatforms()
        {
            if (WebsiteAuditCrawl.PreAuditResults.IsHubspot)
            {
                if (WebsiteAuditCrawl.Settings.BlockHubspotPlatform == null) // Default to blocking 
                {
                    _configuration.BlockHubspot = true;
                }
                else
                {
                    _configuration.BlockHubspot = WebsiteAuditCrawl.Settings.BlockHubspotPlatform.Value;
                }
            }
            else
            {
                _configuration.BlockHubspot = false;
            }
        }

        /// <summary>
        /// Started is set only when it is still null, so a resumed crawl keeps its first start time
        /// while the status moves to Running.
        /// </summary>
        internal override void OnStart()
        {
            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Running;
            if (WebsiteAuditCrawl.Started == null)
            {
                WebsiteAuditCrawl.Started = DateTime.Now;
            }

            InvokeUpdateStatusUpdate();
            UpdateWebsiteAuditCrawl();

            // Arms the log-update timer, which then keeps re-arming itself while the status stays
            // Running.
            _websiteAuditLogUpdater?.Start();
        }

        /// <summary>
        /// Records the finish time, then clears both cookie stores. CookieInfoJar may be null if
        /// initialization ended early, while CookieJar is called without a null check.
        /// </summary>
        internal override void OnFinish()
        {
            WebsiteAuditCrawl.Finished = DateTime.Now;
            UpdateWebsiteAuditCrawl();

            CookieInfoJar?.Clear();
            CookieJar.Clear();
        }

        /// <summary>
        /// Timers are stopped first, so they are released even when the null checks below return
        /// early.
        /// </summary>
        internal override void OnComplete()
        {
            StopAndDisposeAuditTimers();

            if (WebsiteAudit == null)
            {
                Logger.Fatal(new Exception("WebsiteAudit is NULL in WebsiteAuditor OnComplete"),
                            "WebsiteAudit is NULL in WebsiteAuditor OnComplete");
                
                return;
            }

            if (WebsiteAuditCrawl == null)
            {
                Logger.Fatal(new Exception("WebsiteAuditCrawl is NULL in WebsiteAuditor OnComplete"),
                            "WebsiteAuditCrawl is NULL in WebsiteAuditor OnComplete");

                return;
            }


            CookieInfoJar?.Clear();

            // The log is null when initialization never built one. It is then created and seeded
            // from the database; an existing log only has its scheduled and crawled counts
            // refreshed from the same totals.
            var isNewLog = CrawledLog == null;
            if (isNewLog)
            {
                CreateCrawledLog();
            }

            //12084
            var totals = ProcessDatabaseSession.Query<CrawlLogCountsQuuery.CrawlCounts>(new CrawlLogCountsQuuery(CrawledLog.CurrentCrawlDepth(WebsiteAuditCrawl)));
            
            if (isNewLog)
            {
                CrawledLog.Init(totals);
                WebsiteAuditCrawl.CrawledLog = CrawledLog;
            }
            else
            {
                CrawledLog.Scheduled = totals.Remaining;
                CrawledLog.CrawlCount = totals.Crawled;
            }

            InvokeUpdateStatusUpdate();

            if (WebsiteAuditCrawl.CrawledLog != null)
            {
                WebsiteAuditCrawl.CrawledLog.Scheduled = totals.Remaining;
            }

            // The final queued and audited counts come from the process database totals and not
            // from the in-memory log.
            WebsiteAuditCrawl.NumberOfQueuedUrls = totals.Remaining;
            WebsiteAuditCrawl.NumberOfAuditedUrls = totals.Crawled;

            if (WebsiteAuditCrawl.Settings.IsFormsAuthentication)
            {
                WebsiteAuditCrawl.Settings.FormsAuthenticationLastUsed = DateTime.Now;
            }

            // Paused and PauseRequested map to "Audit Paused", the two interrupted statuses to
            // "Audit Interrupted", and Stopped or StopRequested to "Audit Stopped". Any other
            // status, such as Finished, leaves StoppedReason unchanged.
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Paused ||
                WebsiteAuditCrawl.Status == WebsiteAuditorStatus.PauseRequested)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Paused";
            }
            else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ConnectionInterrupted ||
                     WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Interrupted)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Interrupted";
            }
            else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.StopRequested ||
                     WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Stopped)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Stopped";
            }

            // The short name replaces dots in the host with underscores and appends today's date
            // as yyyy_MM_dd. For example, host a.b.c gives a_b_c_ followed by the date.
            var uri = WebsiteAuditCrawl.Url.Create();

            // use the name of the host with the date as the "ShortName"
            WebsiteAuditCrawl.ShortName = uri.Host.Replace(".", "_").Trim() + "_" + DateTime.Now.ToString("yyyy_MM_dd");

            //calculate the data size now that we can get an accurate project directory here
            WebsiteAuditCrawl.DataSize = ProjectArchive.DirectorySize(WebsiteAuditCrawl.DataDirectoryPath);
               
            // Saves the crawl status first, then pushes the log to the license server, where
            // failures are ignored.
            UpdateWebsiteAuditCrawl();
            UpdateWebsiteAuditLog();

            // Only a Finished crawl updates the audit's Latest fields. Any other status records an
            // event named after the status and asks the license server about report access,
            // ignoring any error.
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Finished)
            {
                Application.AddUserEvent("Finished Audit");
                //finished
                WebsiteAudit.LastCrawled = DateTime.Now;
                WebsiteAudit.LatestWebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
                //keep track of status so we can use it on "resume" audits
                WebsiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
                WebsiteAudit.LatestCompletionPercentage = WebsiteAuditCrawl.CompletionPercentage;
                WebsiteAudit.LatestNumberOfAuditedUrls = WebsiteAuditCrawl.NumberOfAuditedUrls;
                WebsiteAudit.LatestNumberOfQueuedUrls = WebsiteAuditCrawl.NumberOfQueuedUrls;
            }
            else
            {
                Application.AddUserEvent($"{WebsiteAuditCrawl.Status} Audit");
                try
                {
                    //Goes to the server to check the correct pricing model
                    _licenseClient.CanViewReport(WebsiteAuditCrawl);
                }
                catch
                {
                }
            }

            // Recounts crawls and re-measures the audit's directory before saving the audit to the
            // main database and mirroring it.
            WebsiteAudit.NumberOfCrawls =
                MainDatabaseSession.Query<int>(new GetWebsiteAuditCrawlsCountQuery(WebsiteAudit.Id));

            WebsiteAudit.DataSize = ProjectArchive.DirectorySize(WebsiteAudit.DataDirectoryPath);

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(WebsiteAudit));

            SaveWebsiteAuditAndCrawlToAuditDatabase();

            // Signals the scheduler, then drops the references so the next AddProcesses builds new
            // ones.
            _scheduler?.Finished();
            CrawledLog = null;
            _scheduler = null;
            _robotsDotText = null;
        }

        /// <summary>
        /// Writes the audit and then the crawl into the process database by id; it is called at the
        /// end of both OnInitialize and OnComplete.
        /// </summary>
        private void SaveWebsiteAuditAndCrawlToAuditDatabase()
        {
            ProcessDatabaseSession.Execute(new UpdateWebsiteAuditWithIdCommand(WebsiteAudit));

            ProcessDatabaseSession.Execute(new UpdateWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl));
        }

        /// <summary>
        /// Builds the list of stages in a fixed order: scheduler init, website crawl, sitemaps, URL
        /// list, Google Analytics, Search Console, report statistics, then exports. Each stage is
        /// added only when its progress flag is not Complete.
        /// </summary>
        internal override void AddProcesses()
        {
            // Robots rules and the parsed resources are loaded before settings are reloaded and
            // the Chrome client is restarted if needed.
            _robotsDotText = GetRobotsDotText();
            GetAndReinstateParseResources();
            
            Application.ReloadSettings();
            Application.RestartChromeClientIfNeeded();


            // first, lets establish where the crawl is up to
            int currentCrawlDepth = CrawledLog.CurrentCrawlDepth(WebsiteAuditCrawl);

            // One crawl context carrying the configuration is shared by the init process and all
            // crawl-source processes.
            CrawlContext crawlContext = new CrawlContext
            {
                CrawlConfiguration = _configuration
            };

            _scheduler = new WebsiteAuditorCrawlerScheduler(ProcessDatabaseSession, WebsiteAuditCrawl, Logger);

            //12084
            var totals = ProcessDatabaseSession.Query<CrawlLogCountsQuuery.CrawlCounts>(new CrawlLogCountsQuuery(currentCrawlDepth));

            // Counts are read again here and saved straight away, so the decision below uses the
            // same numbers stored on the crawl.
            WebsiteAuditCrawl.NumberOfAuditedUrls = totals.Crawled;
            WebsiteAuditCrawl.NumberOfQueuedUrls = totals.Remaining;

            UpdateWebsiteAuditCrawl();

            bool crawlerNeedsInit = false;

            // The init process is queued only when earlier work exists, meaning audited or queued
            // counts above 0, and either failed URLs are to be re-audited or an enabled source is
            // not Complete. A fresh crawl with both counts at 0 never gets it.
            if (WebsiteAuditCrawl.NumberOfAuditedUrls > 0 || WebsiteAuditCrawl.NumberOfQueuedUrls > 0)
            {
                if (WebsiteAuditCrawl.ReAuditFailedUrls)
                {
                    crawlerNeedsInit = true;
                }
                else if (_configuration.CrawlWebsite &&
                    WebsiteAuditCrawl.WebsiteAuditProgress.Crawl != WebsiteAuditProgressState.Complete)
                {
                    crawlerNeedsInit = true;
                }
                else if (_configuration.CrawlSitemaps &&
                    WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps != WebsiteAuditProgressState.Complete)
                {
                    crawlerNeedsInit = true;
                }
                else if (_configuration.CrawlUrlList &&
                    WebsiteAuditCrawl.WebsiteAuditProgress.UrlList != WebsiteAuditProgressState.Complete)
                {
                    crawlerNeedsInit = true;
                }
                else if (_configuration.DoGoogleAnalyticsAudit &&
                    WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics != WebsiteAuditProgressState.Complete)
                {
                    crawlerNeedsInit = true;
                }
                else if (_configuration.DoGoogleSearchConsoleAudit &&
                    WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole != WebsiteAuditProgressState.Complete)
                {
                    crawlerNeedsInit = true;
                }
            }

            if (crawlerNeedsInit)
            {
                // if we are resuming a crawl we need to setup stuff
                Processes.Add(new InitSchedulerProcess(
                    crawlContext,
                    Application,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    currentCrawlDepth,
                    Logger));
            }

            // Each crawl source is added only when it is enabled and not yet Complete, so a
            // resumed crawl skips sources that already finished.
            if (_configuration.CrawlWebsite &&
                WebsiteAuditCrawl.WebsiteAuditProgress.Crawl != WebsiteAuditProgressState.Complete)
            {
                Processes.Add(new WebsiteAuditorCrawlProcess(
                    crawlContext,
                    Application.Settings,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    _robotsDotText,
                    Logger));
            }

            if (_configuration.CrawlSitemaps &&
                WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps != WebsiteAuditProgressState.Complete)
            {
                Processes.Add(new XmlSitemapCrawlProcess(
                    crawlContext,
                    Application.Settings,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    _robotsDotText,
                    Logger));
            }


            if (_configuration.CrawlUrlList &&
                WebsiteAuditCrawl.WebsiteAuditProgress.UrlList != WebsiteAuditProgressState.Complete)
            {
                Processes.Add(new UrlListCrawlProcess(
                    crawlContext,
                    Application.Settings,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    _robotsDotText,
                    Logger));
            }

            // Google Analytics also needs settings with both an account id and a profile id above
            // 0; otherwise the stage is silently left out.
            if (_configuration.DoGoogleAnalyticsAudit &&
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics != WebsiteAuditProgressState.Complete &&
                _configuration.GoogleAnalyticsSettings != null &&
                _configuration.GoogleAnalyticsSettings.GoogleAccountId > 0 &&
                _configuration.GoogleAnalyticsSettings.ProfileId > 0)
            {
                Processes.Add(new GoogleAnalyticsCrawlProcess(
                    crawlContext,
                    Application.Settings,
                    Application,
                    _configuration,
                    _scheduler,
                    _robotsDotText,
                    Logger));
            }

            // Search Console needs an account id above 0 and a non-empty site URL.
            if (_configuration.DoGoogleSearchConsoleAudit &&
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole != WebsiteAuditProgressState.Complete &&
                _configuration.GoogleSearchConsoleSettings != null &&
                _configuration.GoogleSearchConsoleSettings.GoogleAccountId > 0 &&
                _configuration.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty())
            {
                Processes.Add(new GoogleSearchConsoleCrawlProcess(
                    crawlContext,
                    Application.Settings,
                    Application,
                    _configuration,
                    _scheduler,
                    _robotsDotText,
                    Logger));
            }

            // Report building runs whatever the crawl sources were, as long as its own progress is
            // not Complete.
            if (WebsiteAuditCrawl.WebsiteAuditProgress.BuildingReports !=
                WebsiteAuditProgressState.Complete)
            {
                Processes.Add(new BuildAuditStatisticProcess(
                    Application,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    Logger));
            }

            //Skip exports if we told it to 
            if (!WebsiteAuditCrawl.Settings.SkipExports &&
                WebsiteAuditCrawl.AuditType != WebsiteAuditType.PreAudit &&
                WebsiteAuditCrawl.WebsiteAuditProgress.BuildingExports !=
                WebsiteAuditProgressState.Complete)
            {
                Processes.Add(new BuildExportsProcess(
                    Application,
                    Application.ChromeClient,
                    _configuration,
                    _scheduler,
                    Logger));
            }

            // Pushes a status update once the stage list is built.
            InvokeUpdateStatusUpdate();
        }


        /// <summary>
        /// Chooses the robots rules in this order: the virtual robots text from the configuration,
        /// then the robots text from the pre-audit, then a download through RobotsDotTextFinder.
        /// Only the last two remove the "/" path for staging sites.
        /// </summary>
        private SchedulerRobotsDotText GetRobotsDotText()
        {
            var uri = WebsiteAuditCrawl.Url.Create();

            IRobotsDotText robotsDotText;

            RobotsDotTextFinder robotsDotTextFinder = null;

            // download the robots.txt file and insert to store
            if (_configuration.VirtualRobotsTxt.IsNotNullOrEmpty())
            {
                robotsDotText = new RobotsDotText(uri, _configuration.VirtualRobotsTxt);
            }
            else if (WebsiteAuditCrawl.PreAuditResults != null &&
                     WebsiteAuditCrawl.PreAuditResults.RobotsTxt.IsNotNullOrEmpty())
            {
                robotsDotText = new RobotsDotText(uri, WebsiteAuditCrawl.PreAuditResults.RobotsTxt);

                if (_configuration.IsStagingSite)
                {
                    robotsDotText.RemovePath("/");
                }
            }
            else
            {
                robotsDotTextFinder = new RobotsDotTextFinder();
                robotsDotText = robotsDotTextFinder.Find(uri, _configuration);

                if (_configuration.IsStagingSite)
                {
                    robotsDotText.RemovePath("/");
                }
            }

            var scheduler = new SchedulerRobotsDotText(robotsDotText, uri);


            // Each internal subdomain is tried with http and then https. A subdomain that already
            // ends with the main authority is used as it is; otherwise the authority is appended,
            // so "blog" with authority A becomes blog.A.
            if (_configuration.SubdomainsTreatedAsInternal && _configuration.InternalSubdomainsList?.Any() == true)
            {
                var subdomains = _configuration.InternalSubdomainsList;

                if (subdomains.Count > 0)
                {
                    if (robotsDotTextFinder == null)
                    {
                        robotsDotTextFinder = new RobotsDotTextFinder();
                    }

                    foreach (var subdomain in subdomains)
                    {
                        foreach (var protocol in new[] { "http", "https" })
                        {
                            Uri url;
                            try
                            {
                                if (subdomain.EndsWith(uri.Authority))
                                {
                                    url = (protocol + "://" + subdomain).Create();
                                }
                                else
                                {
                                    url = (protocol + "://" + subdomain + "." + uri.Authority).Create();
                                }

                                // Rules are stored per host. Once one protocol has produced rules
                                // for a host, the other is skipped, and a URL that fails to build
                                // is skipped too.
                                if (scheduler.SubdomainRobots.ContainsKey(url.Host))
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            // A null result is not stored, so the https attempt still runs when
                            // http found nothing.
                            var subdomainRobotsText = robotsDotTextFinder.Find(url, _configuration);
                            if (subdomainRobotsText != null)
                            {
                                scheduler.SubdomainRobots.TryAdd(url.Host, subdomainRobotsText);
                            }
                        }
                    }
                }
            }

            return scheduler;
        }

        /// <summary>
        /// Both dictionaries are replaced with new ones, not merged, and filled from the process
        /// database keyed by UrlHash. With duplicate hashes, TryAdd keeps the first row.
        /// </summary>
        private void GetAndReinstateParseResources()
        {
            //Get all the parsed stylesheets for the website audit
            WebsiteAuditCrawl.ParsedStyleSheets = new ConcurrentDictionary<long, ParsedStyleSheet>();

            var parsedStyleSheets = ProcessDatabaseSession.Query<List<ParsedStyleSheet>>(new FetchParsedStyleSheetsQuery(0, 20000000));

            for (int i = 0; i < parsedStyleSheets.Count; i++)
            {
                ParsedStyleSheet psh = parsedStyleSheets[i];

                WebsiteAuditCrawl.ParsedStyleSheets.TryAdd(psh.UrlHash, psh);
            }

            //Get all the parsed scripts for the website audit
            WebsiteAuditCrawl.ParsedScripts = new ConcurrentDictionary<long, ParsedScript>();

            var parsedScripts = ProcessDatabaseSession.Query<List<ParsedScript>>(new FetchParsedScriptsQuery(0, 20000000));

            for (int i = 0; i < parsedScripts.Count; i++)
            {
                ParsedScript ps = parsedScripts[i];

                WebsiteAuditCrawl.ParsedScripts.TryAdd(ps.UrlHash, ps);
            }
        }

        /// <summary>
        /// This override does nothing; job state is not saved here.
        /// </summary>
        internal override void UpdateJobState(WebsiteAuditorProcessStatistics websiteAuditorProcessStatistics)
        {
          
        }

        /// <summary>
        /// A null statistics object or null log gives 0 for that value. For example, a statistics
        /// object with no CrawledLog but Completion 40 stores 0 queued, 0 audited and 40 percent.
        /// </summary>
        internal override void UpdateJobProgress(WebsiteAuditorProcessStatistics websiteAuditorProcessStatistics)
        {

            WebsiteAuditCrawl.NumberOfQueuedUrls = websiteAuditorProcessStatistics?.CrawledLog?.Scheduled ?? 0;
            WebsiteAuditCrawl.NumberOfAuditedUrls = websiteAuditorProcessStatistics?.CrawledLog?.CrawlCount ?? 0;
            WebsiteAuditCrawl.CompletionPercentage = websiteAuditorProcessStatistics?.Completion ?? 0;

            if (WebsiteAuditCrawl.Settings.IsFormsAuthentication)
            {
                WebsiteAuditCrawl.Settings.FormsAuthenticationLastUsed = DateTime.Now;
            }

            UpdateWebsiteAuditCrawl();
        }

        /// <summary>
        /// Cancel, Pause and Stop all release both sets of timers before the base call and push a
        /// status update after it.
        /// </summary>
        public override void Cancel()
        {
            StopAndDisposeAuditTimers();
            StopAndDisposeProcessTimers();

            base.Cancel();

            InvokeUpdateStatusUpdate();
        }

        public override void Pause()
        {
            StopAndDisposeAuditTimers();
            StopAndDisposeProcessTimers();

            base.Pause();

            InvokeUpdateStatusUpdate();
        }

        public override void Stop()
        {
            StopAndDisposeProcessTimers();
            StopAndDisposeAuditTimers();

            base.Stop();

            InvokeUpdateStatusUpdate();
        }

        /// <summary>
        /// Releases only the audit timer and the link parser's state.
        /// </summary>
        public override void Dispose()
        {
            StopAndDisposeAuditTimers();
        }

        /// <summary>
        /// Writes the crawl through the status update command; most lifecycle steps call it after
        /// changing status, counts or timestamps.
        /// </summary>
        private void UpdateWebsiteAuditCrawl()
        {
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlStatusCommand(WebsiteAuditCrawl));
        }
    }
}
