/*
 * Turns a website audit project into a queued crawl. Stored settings and pre-audit results are
 * mapped into crawl settings, then adjusted by feature flags, global settings and linked Google
 * accounts, and the rows are written through one writable main-database session. Create follows a
 * set order: the project row gets an Id, the project folder is made and checked, the crawl row is
 * inserted, and the crawl folder and its own database are built before the crawl is marked Queued.
 * CreateAuditForNewProject does only the project half. GetSyncedWebsiteAudit and ReAuditFailed
 * prepare an existing project or crawl for another run.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.IO;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using Dalrotix.Core.Mappers;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Commands;
using System.Threading;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.Core.Lighthouse;
using Dalrotix.Core.Accessibility;
using Dalrotix.Core.Social;
using Dalrotix.Core.Crawler.Frontier;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.WebsiteAuditor
{
    public class WebsiteAuditManager
    {
        /// <summary>
        /// The constructor opens one writable main-database session, and every instance method
        /// shares it, so all project and crawl rows written by a manager go through the same
        /// session.
        /// </summary>
        private readonly Core.Data.MainDatabaseSession       _mainDatabaseSession;
        /// <summary>
        /// The logger is scoped to the runtime type. The static helpers below take a logger
        /// argument instead of using this field.
        /// </summary>
        private readonly Serilog.ILogger                     _logger;
        private readonly DalrotixConfig                      _dalrotixConfig;
        private readonly WebsiteAuditMappers                 _websiteAuditMappers;

        /// <summary>
        /// Each check is stored as a delegate so the constructor can accept one from its caller.
        /// Each is invoked through a wrapper that decides what a throwing check means:
        /// IsPerformanceInsightsEnabled, ApplyAccessibilityEngine or ApplySocial.
        /// </summary>
        private readonly Func<bool> _isChromeAccessibilityEngineEnabled;
        private readonly Func<bool> _isPerformanceInsightsEnabled;
        private readonly Func<bool> _isSocialReportEnabled;

        /// <summary>
        /// Every check is passed as null, so all three flags come from the feature store through
        /// ResolveFlag.
        /// </summary>
        public WebsiteAuditManager(Serilog.ILogger logger, DalrotixConfig dalrotixConfig)
            : this(logger, dalrotixConfig, isChromeAccessibilityEngineEnabled: null, isSocialReportEnabled: null, isPerformanceInsightsEnabled: null) { }

        /// <summary>
        /// Lets the flag checks be supplied by the caller; a check left null is resolved from the feature store.
        /// </summary>
        internal WebsiteAuditManager(Serilog.ILogger logger, DalrotixConfig dalrotixConfig,
            Func<bool> isChromeAccessibilityEngineEnabled,
            Func<bool> isSocialReportEnabled = null,
            Func<bool> isPerformanceInsightsEnabled = null)
        {
            _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            _logger = logger.ForContext(GetType());
            _dalrotixConfig = dalrotixConfig;
            _websiteAuditMappers = new WebsiteAuditMappers();
            // The method group is bound here but only invoked during Create, so constructing a
            // manager does not consult the feature store.
            _isChromeAccessibilityEngineEnabled = isChromeAccessibilityEngineEnabled ?? IsChromeAccessibilityEngineEnabled;
            _isSocialReportEnabled = isSocialReportEnabled ?? IsSocialReportEnabled;
            _isPerformanceInsightsEnabled = isPerformanceInsightsEnabled ?? ResolvePerformanceInsightsFlag;
        }

        /// <summary>
        /// Passing isScheduled true is the only way Create copies the project's schedule fields
        /// onto the new crawl.
        /// </summary>
        public WebsiteAuditCreationResult CreateAuditForRecurringProject(WebsiteAudit websiteAudit)
        {
            return Create(websiteAudit, isScheduled: true);
        }

        /// <summary>
        /// With isScheduled false the new crawl is never marked Scheduled, even when the project
        /// itself has a schedule.
        /// </summary>
        public WebsiteAuditCreationResult CreateAuditForExistingProject(WebsiteAudit websiteAudit)
        {
            return Create(websiteAudit, isScheduled: false);
        }

        /// <summary>
        /// A new context is built for every flag lookup, from the current license type in global
        /// settings and the configured cloud license id.
        /// </summary>
        private FeatureEvaluationContext FeatureContext() => new FeatureEvaluationContext()
        {
            LicenseType = StaticServiceProvider.Common.SettingsHelper.Settings.LicenseType.ToString(),
            CloudLicenseUuid = _dalrotixConfig.CloudLicenseUuid
        };

        /// <summary>
        /// Blocks on the async flag check. Any failure falls back to false, which Create turns into
        /// the plain Sqlite page scheduler cache.
        /// </summary>
        private bool IsFrontierSchedulerEnabled()
        {
            try { return FrontierSchedulerFeature.IsEnabledAsync(FeatureContext()).GetAwaiter().GetResult(); }
            catch (Exception ex) { _logger.Warning(ex, "Flag resolution failed; using the SQLite scheduler"); return false; }
        }

        /// <summary>
        /// Unlike ResolveFlag, this wrapper catches failures from the stored delegate, injected or
        /// default, and reports the feature as off.
        /// </summary>
        private bool IsPerformanceInsightsEnabled()
        {
            try { return _isPerformanceInsightsEnabled(); }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Flag resolution failed; performance insights off");
                return false;
            }
        }

        private bool ResolvePerformanceInsightsFlag() =>
            ResolveFlag(LighthouseFeature.IsEnabledAsync);

        /// <summary>
        /// Evaluates the Chrome-engine flag through the stored delegate and lets
        /// AccessibilityEngineFeature map the boolean to an engine. Exceptions pass up to
        /// ApplyAccessibilityEngine.
        /// </summary>
        private AccessibilityEngine ResolveAccessibilityEngine() =>
            AccessibilityEngineFeature.EngineFor(_isChromeAccessibilityEngineEnabled());

        private bool IsChromeAccessibilityEngineEnabled() =>
            ResolveFlag(AccessibilityEngineFeature.IsEnabledAsync);

        /// <summary>
        /// Resolves the named flag.
        /// Failures are not swallowed here; they propagate to the caller.
        /// </summary>
        private bool ResolveFlag(
            Func<FeatureEvaluationContext, CancellationToken, System.Threading.Tasks.Task<bool>> isEnabledAsync) =>
            isEnabledAsync(FeatureContext(), CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// Writes the resolved engine into the crawl's AxeSettings, creating AxeSettings when it is
        /// null. If resolve throws, a warning is logged and Axe is used, so a failing flag store
        /// does not stop audit creation.
        /// </summary>
        internal static void ApplyAccessibilityEngine(
            Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings settings,
            Func<AccessibilityEngine> resolve,
            Serilog.ILogger logger)
        {
            AccessibilityEngine engine;
            try { engine = resolve(); }
            catch (Exception ex)
            {
                logger.Warning(ex, "Flag resolution failed; using the axe accessibility engine");
                engine = AccessibilityEngine.Axe;
            }
            (settings.AxeSettings ??= new AxeSettings()).Engine = engine;
        }

        /// <summary>
        /// By default this reaches ApplySocial through _isSocialReportEnabled, where any exception
        /// it raises is caught.
        /// </summary>
        private bool IsSocialReportEnabled() =>
            ResolveFlag(SocialReportFeature.IsEnabledAsync);

        /// <summary>
        /// Only an SEO audit produces the Social report; every other audit type has it turned off.
        /// </summary>
        internal static void ApplySocial(
            Dalrotix.WebsiteAuditor.Contracts.Configuration.WebsiteAuditCrawlSettings settings,
            Func<bool> resolve,
            Serilog.ILogger logger)
        {
            // Starting at false means a failed lookup also leaves DoSocial off. The flag store is
            // not queried at all unless DoSeoAudit is set.
            var enabled = false;

            if (settings.DoSeoAudit)
            {
                try { enabled = resolve(); }
                catch (Exception ex) { logger.Warning(ex, "Flag resolution failed; the audit has no Social report"); }
            }

            // Always overwrites whatever DoSocial value the mapped settings carried.
            settings.DoSocial = enabled;
        }

        /// <summary>
        /// Reports through its result rather than by throwing. Each early failure, and any
        /// exception caught at the end, yields IsError with a user-facing message; success carries
        /// both the project and the new crawl.
        /// </summary>
        private WebsiteAuditCreationResult Create(WebsiteAudit websiteAudit, bool isScheduled)
        {
            var totalStopwatch = Stopwatch.StartNew();
            // Declared outside the try so the catch can tell whether a crawl row was already
            // inserted and record the error on it as well.
            WebsiteAuditCrawl websiteAuditCrawl = null;
            try
            {
                _logger.Information("Starting Create method for audit {WebsiteAuditId}", websiteAudit.Id);
                
                // Crawl settings are mapped from the caller's project settings before the reload
                // further down, so they reflect what the caller passed in, not the stored row.
                var websiteAuditCrawlSettings = _websiteAuditMappers.WebsiteAuditCrawlSettings(websiteAudit.Settings);
                _logger.Information("Mapped website audit crawl settings in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);
                
                var preAuditResults = _websiteAuditMappers.PreAuditResults(websiteAudit.PreAuditResults);
                _logger.Information("Mapped pre-audit results in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);
                
                // The top-level domain detected by the pre-audit replaces whatever the settings
                // held.
                websiteAuditCrawlSettings.Tld = preAuditResults.Tld;
                // A user agent containing the marker substring is swapped for a fixed
                // browser-style string. In every case SetBotUserAgent then runs on the resulting
                // value.
                if (websiteAuditCrawlSettings.UserAgentString.IndexOf("+https://dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    websiteAuditCrawlSettings.UserAgentString = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
                }
                websiteAuditCrawlSettings.SetBotUserAgent();

                // Mobile needed to inspect title, H1, intrusive interstitial & button spacing for diffs in rendered
                if (websiteAuditCrawlSettings.DoMobileAnalysis)
                {
                    // Mobile analysis turns on frontend, and frontend requires resource analysis,
                    // so this one flag enables all three.
                    websiteAuditCrawlSettings.DoFrontend = true;
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                // Need resource analysis for render blocking checks
                if (websiteAuditCrawlSettings.DoFrontend)
                {
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                // A UTC schedule time is converted to local time. Local or unspecified kinds are
                // left as they are.
                if (websiteAudit.ScheduledDateTime != null &&
                    websiteAudit.ScheduledDateTime.Value.Kind == DateTimeKind.Utc)
                {
                    websiteAudit.ScheduledDateTime = websiteAudit.ScheduledDateTime.Value.ToLocalTime();
                }

                var systemSettings = StaticServiceProvider.Common.SettingsHelper.Settings;

                // ExportAllReports is written into the global settings and saved, so the most
                // recently created audit decides the system-wide export flag.
                systemSettings.ExportAllWebsiteAuditReports = websiteAuditCrawlSettings.ExportAllReports;
                StaticServiceProvider.Common.SettingsHelper.Save(systemSettings);
                _logger.Information("Initial setup completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // An Id of 0 means the project has never been saved. The insert is expected to
                // fill the Id, and the guard keeps a zero Id out of the folder name and the
                // crawl's WebsiteAuditId.
                if (websiteAudit.Id == 0)
                {
                    websiteAudit.Serialize();
                    var insertWebsiteAuditCommand = new InsertWebsiteAuditCommand(websiteAudit);
                    _mainDatabaseSession.ExecuteCommand(insertWebsiteAuditCommand);

                    if (websiteAudit.Id == 0)
                    {
                        throw new InvalidOperationException("WebsiteAudit insert completed without assigning an Id; refusing to continue with WebsiteAuditId = 0.");
                    }
                }
                else
                {
                    // For a saved project, the database row replaces the caller's object, so later
                    // writes use the stored fields. The crawl settings mapped above still come
                    // from the caller's copy.
                    websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAudit.Id));
                    websiteAudit.DeserializeAll();
                }
                _logger.Information("Website audit DB operations completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // The project data folder is created before the crawl row exists. A failure is logged
                // as Fatal on a Cloud instance and as a warning on the local exe; either way the audit
                // is skipped and the failure reported.
                if (!TryEnsureProjectDirectories(
                        _logger, _dalrotixConfig.IsCloud, websiteAudit, "Create", systemSettings.AuditDataDirectory,
                        EnsureProjectDirectoriesExist, out var projectDirectoryFailure))
                {
                    // HandleProjectDirectoryFailure records the error on the project row when the
                    // project has an Id, then returns the error result.
                    return HandleProjectDirectoryFailure(websiteAudit, projectDirectoryFailure);
                }

                // Runs after a successful folder step too. It catches a project whose stored
                // DataDirectoryPath is empty or names a folder that does not exist.
                if (ThrowIfDataDirectoryNotFound(websiteAudit, out var dataDirectoryNotFoundResult))
                {
                    return dataDirectoryNotFoundResult;
                }

                // Saving here persists any path just resolved by EnsureProjectDirectoriesExist,
                // together with the cleared error, before the crawl is built.
                ClearPreviousFailure(websiteAudit);
                websiteAudit.Serialize();
                var updateWebsiteAudit = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAudit);
                _logger.Information("Directory validation completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                //Clear url path limits
                foreach (var urlPathLimit in websiteAuditCrawlSettings.UrlPathLimits)
                {
                    // Crawled counters are reset so the new crawl counts its per-path limits from
                    // zero.
                    urlPathLimit.Crawled = 0;
                }

                // Need resource analysis for render blocking checks
                if (websiteAuditCrawlSettings.DoFrontend || websiteAuditCrawlSettings.DoMobileAnalysis) {
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                var googleDays = websiteAuditCrawlSettings.GoogleDays;
                // The Google date window ends yesterday. With GoogleDays 28, the from date is
                // today minus 29 days and the to date is from plus 28, which is today minus 1. A
                // GoogleDays of 0 gives yesterday alone.
                websiteAuditCrawlSettings.GoogleFromDate = DateTime.Today.AddDays(-(googleDays + 1));
                websiteAuditCrawlSettings.GoogleToDate = websiteAuditCrawlSettings.GoogleFromDate.AddDays(googleDays);

                // Google Analytics settings
                if (websiteAuditCrawlSettings.GoogleAnalyticsSettings.IsEnabledAndValid())
                {
                    // Analytics is switched on only if the linked Google account still exists. The
                    // shared window, day count and URL limit are then copied onto the Analytics
                    // settings.
                    var googleAccount = _mainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId));
                    if (googleAccount != null)
                    {
                        websiteAuditCrawlSettings.DoGoogleAnalytics = true;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.FromDate = websiteAuditCrawlSettings.GoogleFromDate;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.ToDate = websiteAuditCrawlSettings.GoogleToDate;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.Days = websiteAuditCrawlSettings.GoogleDays;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.UrlLimit = websiteAuditCrawlSettings.GoogleAnalyticsUrlLimit;
                    }
                    else
                    {
                        // A missing account clears the account and profile ids, so the saved crawl
                        // settings no longer refer to it.
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.ProfileId = 0;
                        websiteAuditCrawlSettings.DoGoogleAnalytics = false;
                    }
                }
                else
                {
                    websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                    websiteAuditCrawlSettings.GoogleAnalyticsSettings.ProfileId = 0;
                    websiteAuditCrawlSettings.DoGoogleAnalytics = false;
                }
                _logger.Information("Google Analytics setup completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // Google Search Console settings
                if (websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId > 0 && websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty())
                {
                    // Search Console needs both a positive account id and a site URL, plus an
                    // account found in the database. Any other case turns it off and empties the
                    // site URL.
                    var googleAccount = _mainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId));
                    if (googleAccount != null)
                    {
                        websiteAuditCrawlSettings.DoGoogleSearchConsole = true;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.FromDate = websiteAuditCrawlSettings.GoogleFromDate;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.ToDate = websiteAuditCrawlSettings.GoogleToDate;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.Days = websiteAuditCrawlSettings.GoogleDays;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.UrlLimit = websiteAuditCrawlSettings.GoogleSearchConsoleUrlLimit;
                    }
                    else
                    {
                        websiteAuditCrawlSettings.DoGoogleSearchConsole = false;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl = string.Empty;
                    }
                }
                else
                {
                    websiteAuditCrawlSettings.DoGoogleSearchConsole = false;
                    websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                    websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl = string.Empty;
                }
                _logger.Information("Google Search Console setup completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // Title, meta description and H1 length thresholds always come from global
                // settings, replacing any values stored with the project.
                websiteAuditCrawlSettings.TitleTooShort = systemSettings.TitleTooShort;
                websiteAuditCrawlSettings.TitleTooLong = systemSettings.TitleTooLong;
                websiteAuditCrawlSettings.MetaDescriptionTooShort = systemSettings.MetaDescriptionTooShort;
                websiteAuditCrawlSettings.MetaDescriptionTooLong = systemSettings.MetaDescriptionTooLong;
                websiteAuditCrawlSettings.Header1TooShort = systemSettings.Header1TooShort;
                websiteAuditCrawlSettings.Header1TooLong = systemSettings.Header1TooLong;

                // HTML repair and HEAD-request support come from the pre-audit probe of the site,
                // not from the saved settings.
                websiteAuditCrawlSettings.TryFixingHtml = preAuditResults.TryFixingHtml;
                websiteAuditCrawlSettings.AcceptsHeadRequests = preAuditResults.AcceptsHeadRequests;

                websiteAuditCrawlSettings.IsMobile = websiteAudit.Settings.IsMobile;

                if (websiteAuditCrawlSettings.DoCodeCoverageAnalysis)
                {
                    // Code coverage implies both CSS and JavaScript coverage. The flags are also
                    // set on the project settings so the project update later in this method
                    // stores them.
                    websiteAudit.Settings.DoCssCoverageAnalysis = true;
                    websiteAuditCrawlSettings.DoCssCoverageAnalysis = true;

                    websiteAudit.Settings.DoJavaScriptCoverageAnalysis = true;
                    websiteAuditCrawlSettings.DoJavaScriptCoverageAnalysis = true;
                }

                //Trap for max threads value
                var maxThreads = CrawlerHelper.MaximumThreads(websiteAuditCrawlSettings.CrawlerType);
                // Suppose the instance maximum is 8. A request for 20 threads logs a warning and
                // the settings go through CrawlerHelper.SetDefaults; a request of 0 goes through
                // SetDefaults without a warning; 1 to 8 is kept.
                if (websiteAuditCrawlSettings.MaximumNumberThreads > maxThreads || websiteAuditCrawlSettings.MaximumNumberThreads == 0)
                {
                    if (websiteAuditCrawlSettings.MaximumNumberThreads > maxThreads)
                    {
                        _logger.Warning(
                            "Audit {WebsiteAuditId} requested {ConfiguredThreads} threads but instance max is {InstanceMax}. Clamping to instance maximum.",
                            websiteAudit.Id,
                            websiteAuditCrawlSettings.MaximumNumberThreads,
                            maxThreads);
                    }
                    CrawlerHelper.SetDefaults(websiteAuditCrawlSettings);
                }

                // The crawl starts in Creating and moves to Queued only after its folders,
                // database and copied files are ready. TimeStamp is the epoch time formatted with
                // the invariant culture.
                websiteAuditCrawl = new WebsiteAuditCrawl()
                {
                    Created = DateTime.Now,
                    WebsiteAuditId = websiteAudit.Id,
                    Settings = websiteAuditCrawlSettings,
                    PreAuditResults = preAuditResults,
                    Url = websiteAudit.Url,
                    Status = WebsiteAuditorStatus.Creating,
                    TimeStamp = DateTime.Now.ToEpochTime().ToString(CultureInfo.InvariantCulture)
                };

                websiteAuditCrawl.ShopifySignature = websiteAudit.ShopifySignature;
                websiteAuditCrawl.ShopifySignatureInput = websiteAudit.ShopifySignatureInput;
                websiteAuditCrawl.ShopifySignatureAgent = websiteAudit.ShopifySignatureAgent;
                websiteAuditCrawl.ShopifyPassword = websiteAudit.ShopifyPassword;

                // The frontier flag on selects the FrontierSqlite cache. Off, or a failed lookup,
                // selects Sqlite.
                websiteAuditCrawl.CacheType = IsFrontierSchedulerEnabled() ? PageSchedulerCacheType.FrontierSqlite : PageSchedulerCacheType.Sqlite;

                // Evaluated once here and stored on the crawl row.
                websiteAuditCrawl.PerformanceInsightsEnabled = IsPerformanceInsightsEnabled();

                // Both flag steps write into the settings object before the crawl is serialized,
                // so the stored settings include the engine and DoSocial values.
                ApplyAccessibilityEngine(websiteAuditCrawlSettings, ResolveAccessibilityEngine, _logger);

                ApplySocial(websiteAuditCrawlSettings, _isSocialReportEnabled, _logger);

                // Every crawl created here records BrotliUtf8 as its HTML storage format.
                websiteAuditCrawl.HtmlStorageFormat = HtmlStorageFormat.BrotliUtf8;

                if(websiteAuditCrawl.Url.IsNotNullOrEmpty())
                {
                    // ShortName is the URL's host with each dot replaced by an underscore; for
                    // example, host a.b.c becomes a_b_c.
                    var uri = websiteAudit.Url.TryCreateUri();
                    websiteAuditCrawl.ShortName = uri.Host.Replace(".", "_").Trim();
                }

                // Schedule fields are copied only when the project is scheduled and the caller
                // came through CreateAuditForRecurringProject.
                if (websiteAudit.Scheduled && isScheduled)
                {
                    websiteAuditCrawl.Scheduled = true;
                    websiteAuditCrawl.ScheduledStartNow = websiteAudit.ScheduledStartNow;
                    websiteAuditCrawl.ScheduledDateTime = websiteAudit.ScheduledDateTime;
                    websiteAuditCrawl.ScheduledInterval = websiteAudit.ScheduledInterval;
                }

                // The crawl records the major, minor and build numbers of the assembly that
                // contains IApplicationMarker.
                Version version = Assembly.GetAssembly(typeof(IApplicationMarker)).GetName().Version;

                websiteAuditCrawl.VersionMajor = version.Major;
                websiteAuditCrawl.VersionMinor = version.Minor;
                websiteAuditCrawl.VersionBuild = version.Build;
                websiteAuditCrawl.AuditType = websiteAuditCrawlSettings.AuditType;

                // The crawl row is inserted before its folder is made, because
                // GetOrCreateUniqueDirectoryPath derives a new crawl folder name from the crawl's
                // Id.
                websiteAuditCrawl.Serialize();
                var insertWebsiteAuditCrawlCommand = new InsertWebsiteAuditCrawlCommand(websiteAuditCrawl);
                _mainDatabaseSession.ExecuteCommand(insertWebsiteAuditCrawlCommand);
                _logger.Information("Website audit crawl created in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // The crawl folder is made under the project folder. On failure the error is saved
                // on the crawl row, which is left in Creating, and the method returns without
                // building a database.
                if (!TryEnsureAuditDirectories(
                        _logger, _dalrotixConfig.IsCloud, websiteAuditCrawl,
                        crawl => EnsureAuditDirectoriesExist(_dalrotixConfig, websiteAudit, crawl),
                        out var auditDirectoryFailure))
                {
                    websiteAuditCrawl.Error = "Error creating audit data directory " + websiteAuditCrawl.DataDirectoryPath + " - " + auditDirectoryFailure.ToString();
                    websiteAuditCrawl.Serialize();
                    var failedDirUpdateCommand = new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false);
                    _mainDatabaseSession.ExecuteCommand(failedDirUpdateCommand);

                    return new WebsiteAuditCreationResult(websiteAudit) { IsError = true, ErrorMessage = "Error creating folder for audit data." };
                }

                ProcessDatabaseSession auditDatabaseSession = null;
                try
                {
                    // The audit database file is created inside the crawl folder, then a process
                    // session for this crawl is opened and migrated. Any failure saves the error
                    // on the crawl row and ends creation with an error result.
                    websiteAuditCrawl.DatabasePath = DatabaseSession.CreateDatabase(websiteAuditCrawl.DataDirectoryPath, LoggerInstance.LokiLogger);
                    auditDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, LoggerInstance.LokiLogger);
                    auditDatabaseSession.Migrate();
                }
                catch (Exception ex)
                {
                    websiteAuditCrawl.Error = "Error creating database " + websiteAuditCrawl.DatabasePath + " - " + ex.ToString();
                    websiteAuditCrawl.Serialize();
                    var updateBackMainDb = new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false);
                    _mainDatabaseSession.ExecuteCommand(updateBackMainDb);

                    _logger.Error(ex, "Error creating database {DataSource} for {Url}", websiteAuditCrawl.DatabasePath, websiteAuditCrawl.Url);

                    return new WebsiteAuditCreationResult(websiteAudit)
                    {
                        IsError = true,
                        ErrorMessage = "Error creating audit database."
                    };
                }
                _logger.Information("Database setup completed in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                //Copy URL include and exclude files from main audit to crawl audit directory
                if (websiteAudit.Settings.CrawlUrlList)
                {
                    // Copying needs the crawl's FileDirectoryPath, which
                    // EnsureAuditDirectoriesExist sets, so this step must follow that one.
                    CopyFiles(websiteAudit, websiteAuditCrawl, websiteAudit.Settings.UrlListFiles, websiteAuditCrawl.Settings.UrlListFiles);
                }

                //Copy XML Sitemaps from main audit to crawl audit directory
                if (websiteAudit.Settings.CrawlSitemaps)
                {
                    CopyFiles(websiteAudit, websiteAuditCrawl, websiteAudit.Settings.XmlSitemapFiles, websiteAuditCrawl.Settings.XmlSitemapFiles);
                }
                _logger.Information("Files copied in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // NumberOfCrawls is recounted from the main database and saved with the project
                // update below.
                websiteAudit.NumberOfCrawls = _mainDatabaseSession.Query(new GetWebsiteAuditCrawlsCountQuery(websiteAudit.Id));

                // Queued is set only after every earlier setup step has completed without
                // returning an error.
                websiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                websiteAuditCrawl.Serialize();
                var updateWebsiteAuditCrawl = new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCrawl);

                websiteAudit.Serialize();
                var updateWebsiteAuditCommand = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCommand);

                //Save any Google Search Console sitemaps that were discovered
                SaveGoogleSearchConsoleSitemaps(auditDatabaseSession, websiteAuditCrawl);
                _logger.Information("Google Search Console sitemaps saved in {ElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                // The per-audit database receives its own copies of the project and crawl rows,
                // inserted with their main-database Ids so both stores refer to the same records.
                InsertWebsiteAuditWithIdCommand.Serialize(websiteAudit);
                auditDatabaseSession.ExecuteCommand(new InsertWebsiteAuditWithIdCommand(websiteAudit));

                InsertWebsiteAuditCrawlWithIdCommand.Serialize(websiteAuditCrawl);
                auditDatabaseSession.ExecuteCommand(new InsertWebsiteAuditCrawlWithIdCommand(websiteAuditCrawl));

                _logger.Information("Create method completed successfully in {TotalElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);

                return new WebsiteAuditCreationResult(websiteAudit, websiteAuditCrawl) { IsSuccess = true };
            }
            catch(Exception ex)
            {
                // An unexpected failure is stored on the project row. It is also stored on the
                // crawl row when that row was inserted with an Id. The method then returns an
                // error result instead of rethrowing.
                websiteAudit.Error = "An error occurred whilst starting a webaudit - " + ex.ToString();
                websiteAudit.Serialize();
                var updateWebsiteAuditCommand = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCommand);

                if (websiteAuditCrawl != null && websiteAuditCrawl.Id > 0)
                {
                    websiteAuditCrawl.Error = websiteAudit.Error;
                    websiteAuditCrawl.Serialize();
                    var updateWebsiteAuditCrawlCommand = new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false);
                    _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCrawlCommand);
                }
                _logger?.Error(ex, "An error occurred whilst starting a webaudit after {TotalElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);
                return new WebsiteAuditCreationResult(websiteAudit)
                {
                    IsError = true,
                    ErrorMessage = "Website audit failed to start."
                };
            }
        }

        /// <summary>
        /// Saves a new project and prepares its folder, but creates no crawl and no audit database.
        /// The returned result carries only the project.
        /// </summary>
        public WebsiteAuditCreationResult CreateAuditForNewProject(WebsiteAudit websiteAudit)
        {
            try
            {
                // A null project is logged and turned into an error result before anything is read
                // or written.
                if (websiteAudit == null)
                {
                    _logger.Error(new Exception("WebsiteAudit is NULL"), "WebsiteAudit is NULL.");
                    return new WebsiteAuditCreationResult(websiteAudit)
                    {
                        IsError = true,
                        ErrorMessage = "Error creating project audit."
                    };
                }

                var websiteAuditCrawlSettings = _websiteAuditMappers.WebsiteAuditCrawlSettings(websiteAudit.Settings);
                var preAuditResults = _websiteAuditMappers.PreAuditResults(websiteAudit.PreAuditResults);

                websiteAuditCrawlSettings.Tld = preAuditResults.Tld;
                if (websiteAuditCrawlSettings.UserAgentString.IndexOf("+https://dalrotix.com",
                        StringComparison.OrdinalIgnoreCase) > -1)
                {
                    websiteAuditCrawlSettings.UserAgentString = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
                }
                websiteAuditCrawlSettings.SetBotUserAgent();
                
                // Mobile needed to inspect title, H1, intrusive interstitial & button spacing for diffs in rendered
                if (websiteAuditCrawlSettings.DoMobileAnalysis)
                {
                    // In this method mobile analysis turns on resource analysis only. Unlike
                    // Create, it does not set DoFrontend.
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                // Need resource analysis for render blocking checks
                if (websiteAuditCrawlSettings.DoFrontend)
                {
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                if (websiteAudit.ScheduledDateTime != null &&
                    websiteAudit.ScheduledDateTime.Value.Kind == DateTimeKind.Utc)
                {
                    websiteAudit.ScheduledDateTime = websiteAudit.ScheduledDateTime.Value.ToLocalTime();
                }

                var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
                    
                settings.ExportAllWebsiteAuditReports = websiteAuditCrawlSettings.ExportAllReports;
                StaticServiceProvider.Common.SettingsHelper.Save(settings);

                // The project is always inserted, whatever Id it arrives with. The zero-Id guard
                // then stops folder creation from running without an Id.
                websiteAudit.Serialize();
                var insertWebsiteAuditCommand = new InsertWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(insertWebsiteAuditCommand);

                if (websiteAudit.Id == 0)
                {
                    throw new InvalidOperationException("WebsiteAudit insert completed without assigning an Id; refusing to continue with WebsiteAuditId = 0.");
                }

                // Follows the same folder steps as Create. The operation name passed here appears
                // in the failure log message.
                if (!TryEnsureProjectDirectories(
                        _logger, _dalrotixConfig.IsCloud, websiteAudit, "CreateAuditForNewProject", settings.AuditDataDirectory,
                        EnsureProjectDirectoriesExist, out var projectDirectoryFailure))
                {
                    return HandleProjectDirectoryFailure(websiteAudit, projectDirectoryFailure);
                }

                if (ThrowIfDataDirectoryNotFound(websiteAudit, out var dataDirectoryNotFoundResult))
                {
                    return dataDirectoryNotFoundResult;
                }

                ClearPreviousFailure(websiteAudit);
                websiteAudit.Serialize();
                var updateWebsiteAudit = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAudit);

                // Need resource analysis for render blocking checks
                if (websiteAuditCrawlSettings.DoFrontend || websiteAuditCrawlSettings.DoMobileAnalysis) {
                    websiteAuditCrawlSettings.DoResourceAnalysis = true;
                }

                var googleDays = websiteAuditCrawlSettings.GoogleDays;
                websiteAuditCrawlSettings.GoogleFromDate = DateTime.Today.AddDays(-(googleDays + 1));
                websiteAuditCrawlSettings.GoogleToDate = websiteAuditCrawlSettings.GoogleFromDate.AddDays(googleDays);

                // Google Analytics settings
                if (websiteAuditCrawlSettings.GoogleAnalyticsSettings.IsEnabledAndValid())
                {
                    var googleAccount = _mainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId));
                    if (googleAccount != null)
                    {
                        websiteAuditCrawlSettings.DoGoogleAnalytics = true;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.FromDate = websiteAuditCrawlSettings.GoogleFromDate;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.ToDate = websiteAuditCrawlSettings.GoogleToDate;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.Days = websiteAuditCrawlSettings.GoogleDays;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.UrlLimit = websiteAuditCrawlSettings.GoogleAnalyticsUrlLimit;
                    }
                    else
                    {
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                        websiteAuditCrawlSettings.GoogleAnalyticsSettings.ProfileId = 0;
                        websiteAuditCrawlSettings.DoGoogleAnalytics = false;
                    }
                }
                else
                {
                    websiteAuditCrawlSettings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                    websiteAuditCrawlSettings.GoogleAnalyticsSettings.ProfileId = 0;
                    websiteAuditCrawlSettings.DoGoogleAnalytics = false;
                }

                // Google Search Console settings
                if (websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId > 0 && websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty())
                {
                    var googleAccount = _mainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId));
                    if (googleAccount != null)
                    {
                        websiteAuditCrawlSettings.DoGoogleSearchConsole = true;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.FromDate = websiteAuditCrawlSettings.GoogleFromDate;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.ToDate = websiteAuditCrawlSettings.GoogleToDate;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.Days = websiteAuditCrawlSettings.GoogleDays;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.UrlLimit = websiteAuditCrawlSettings.GoogleSearchConsoleUrlLimit;
                    }
                    else
                    {
                        websiteAuditCrawlSettings.DoGoogleSearchConsole = false;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                        websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl = string.Empty;
                    }
                }
                else
                {
                    websiteAuditCrawlSettings.DoGoogleSearchConsole = false;
                    websiteAuditCrawlSettings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                    websiteAuditCrawlSettings.GoogleSearchConsoleSettings.SiteUrl = string.Empty;
                }

                websiteAuditCrawlSettings.TitleTooShort = settings.TitleTooShort;
                websiteAuditCrawlSettings.TitleTooLong = settings.TitleTooLong;
                websiteAuditCrawlSettings.MetaDescriptionTooShort = settings.MetaDescriptionTooShort;
                websiteAuditCrawlSettings.MetaDescriptionTooLong = settings.MetaDescriptionTooLong;
                websiteAuditCrawlSettings.Header1TooShort = settings.Header1TooShort;
                websiteAuditCrawlSettings.Header1TooLong = settings.Header1TooLong;

                // Only HEAD-request support is taken from the pre-audit here. TryFixingHtml is not
                // copied, unlike in Create.
                websiteAuditCrawlSettings.AcceptsHeadRequests = preAuditResults.AcceptsHeadRequests;

                websiteAuditCrawlSettings.IsMobile = websiteAudit.Settings.IsMobile;

                if (websiteAuditCrawlSettings.DoCodeCoverageAnalysis)
                {
                    websiteAudit.Settings.DoCssCoverageAnalysis = true;
                    websiteAuditCrawlSettings.DoCssCoverageAnalysis = true;

                    websiteAudit.Settings.DoJavaScriptCoverageAnalysis = true;
                    websiteAuditCrawlSettings.DoJavaScriptCoverageAnalysis = true;
                }

                // The recount and save are the last writes, so on success the project row holds
                // its resolved folder paths and coverage choices.
                websiteAudit.NumberOfCrawls = _mainDatabaseSession.Query(new GetWebsiteAuditCrawlsCountQuery(websiteAudit.Id));
                websiteAudit.Serialize();
                var updateWebsiteAuditCommand = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCommand);
                
                return new WebsiteAuditCreationResult(websiteAudit)
                {
                    IsSuccess = true
                };
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "An error occurred whilst creating a new project audit for {WebsiteAuditId}", websiteAudit.Id);
                return new WebsiteAuditCreationResult(websiteAudit)
                {
                    IsError = true,
                    ErrorMessage = "Website audit failed to start."
                };
            }
        }

        /// <summary>
        /// Creates the project data folder and logs a Cloud failure at Fatal severity.
        /// Reports whether it succeeded and hands back the failure instead of throwing.
        /// </summary>
        internal static bool TryEnsureProjectDirectories(
            Serilog.ILogger logger,
            bool isCloud,
            WebsiteAudit websiteAudit,
            string operation,
            string auditDataDirectory,
            Action<WebsiteAudit> ensure,
            out Exception failure)
        {
            // The ensure delegate does the work. Any exception it throws is logged through
            // LogProjectDirectoryFailure and handed back in failure, which is null on success.
            try
            {
                ensure(websiteAudit);
                failure = null;
                return true;
            }
            catch (Exception ex)
            {
                LogProjectDirectoryFailure(logger, isCloud, ex, websiteAudit, operation, auditDataDirectory);
                failure = ex;
                return false;
            }
        }

        /// <summary>
        /// Records the failure on the project and returns the result surfaced to the caller.
        /// </summary>
        private WebsiteAuditCreationResult HandleProjectDirectoryFailure(WebsiteAudit websiteAudit, Exception exception)
        {
            // A project with no Id has no row to update, so only the returned result reports the
            // failure.
            if (websiteAudit.Id > 0)
            {
                websiteAudit.Error = "Could not create the project data folder " + websiteAudit.DataDirectoryPath + " - " + exception.Message;
                websiteAudit.Serialize();
                _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
            }

            return new WebsiteAuditCreationResult(websiteAudit)
            {
                IsError = true,
                ErrorMessage = "Dalrotix could not create the project data folder " + websiteAudit.DataDirectoryPath
                    + ". Check that its location exists and can be written to, then try again."
            };
        }

        internal static void LogProjectDirectoryFailure(
            Serilog.ILogger logger,
            bool isCloud,
            Exception exception,
            WebsiteAudit websiteAudit,
            string operation,
            string auditDataDirectory)
        {
            // Cloud instances log at Fatal and local runs at Warning. The message also records the
            // failing operation and the configured audit data directory.
            if (isCloud)
            {
                logger.Fatal(exception,
                    "Could not create the project data folder {DataDirectoryPath} for {Url} in {Operation}. Configured audit data directory is {AuditDataDirectory}.",
                    websiteAudit.DataDirectoryPath, websiteAudit.Url, operation, auditDataDirectory);
            }
            else
            {
                logger.Warning(exception,
                    "Could not create the project data folder {DataDirectoryPath} for {Url} in {Operation}. Configured audit data directory is {AuditDataDirectory}.",
                    websiteAudit.DataDirectoryPath, websiteAudit.Url, operation, auditDataDirectory);
            }
        }

        /// <summary>
        /// Creates the audit data folder and logs a Cloud failure at Fatal severity.
        /// Reports whether it succeeded and hands back the failure instead of throwing.
        /// </summary>
        internal static bool TryEnsureAuditDirectories(
            Serilog.ILogger logger,
            bool isCloud,
            WebsiteAuditCrawl websiteAuditCrawl,
            Action<WebsiteAuditCrawl> ensure,
            out Exception failure)
        {
            try
            {
                // Same contract as TryEnsureProjectDirectories, but for the crawl folder. Failures
                // are logged through LogCrawlDirectoryFailure.
                ensure(websiteAuditCrawl);
                failure = null;
                return true;
            }
            catch (Exception ex)
            {
                LogCrawlDirectoryFailure(logger, isCloud, ex, websiteAuditCrawl);
                failure = ex;
                return false;
            }
        }

        internal static void LogCrawlDirectoryFailure(
            Serilog.ILogger logger,
            bool isCloud,
            Exception exception,
            WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Severity follows the same Cloud/local split as the project-folder log.
            if (isCloud)
            {
                logger.Fatal(exception, "Error creating data directory {DataDirectoryPath} for {Url}",
                    websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Url);
            }
            else
            {
                logger.Warning(exception, "Error creating data directory {DataDirectoryPath} for {Url}",
                    websiteAuditCrawl.DataDirectoryPath, websiteAuditCrawl.Url);
            }
        }

        /// <summary>
        /// Clears an error recorded by an earlier failed attempt once the project folder exists.
        /// Called only after <see cref="ThrowIfDataDirectoryNotFound"/> has passed, so a failure
        /// recorded a moment ago by <see cref="HandleProjectDirectoryFailure"/> is not undone.
        /// </summary>
        private static void ClearPreviousFailure(WebsiteAudit websiteAudit)
        {
            websiteAudit.Error = string.Empty;
        }

        /// <summary>
        /// Logs a missing project directory.
        /// Cloud instances log it at Fatal; the local exe logs it at Warning.
        /// </summary>
        internal static void LogDataDirectoryNotFound(
            Serilog.ILogger logger,
            bool isCloud,
            WebsiteAudit websiteAudit,
            string auditDataDirectory)
        {
            if (isCloud)
            {
                logger.Fatal(
                    "Project Data Directory path Not Found for {Name} ({WebsiteAuditId}). Expected {DataDirectoryPath}; configured audit data directory is {AuditDataDirectory}.",
                    websiteAudit.Name, websiteAudit.Id, websiteAudit.DataDirectoryPath, auditDataDirectory);
            }
            else
            {
                logger.Warning(
                    "Project Data Directory path Not Found for {Name} ({WebsiteAuditId}). Expected {DataDirectoryPath}; configured audit data directory is {AuditDataDirectory}.",
                    websiteAudit.Name, websiteAudit.Id, websiteAudit.DataDirectoryPath, auditDataDirectory);
            }
        }

        /// <summary>
        /// Returns true when the project cannot be used and sets result to an error. Returns false
        /// when the folder exists, leaving result null. It reports only through these values and
        /// throws no exception of its own.
        /// </summary>
        private bool ThrowIfDataDirectoryNotFound(
            WebsiteAudit websiteAudit,
            out WebsiteAuditCreationResult result)
        {
            result = null;
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            string errorMessage = null;
            // An empty path is logged at Error whatever the instance type. The message sends the
            // user to the data folder set in Settings.
            if (string.IsNullOrEmpty(websiteAudit.DataDirectoryPath))
            {
                _logger.Error("Project Data Directory Path path was null or empty for {Name} ({WebsiteAuditId}). Configured audit data directory is {AuditDataDirectory}.",
                    websiteAudit.Name, websiteAudit.Id, settings.AuditDataDirectory);
                errorMessage = "Dalrotix has no data folder recorded for this project. Check that the folder set in Settings > Data ("
                    + settings.AuditDataDirectory + ") exists and can be written to, then delete this project and create it again.";
            }
            else if (!Directory.Exists(websiteAudit.DataDirectoryPath))
            {
                // A stored path whose folder is missing uses the Cloud/local severity split in
                // LogDataDirectoryNotFound.
                LogDataDirectoryNotFound(_logger, _dalrotixConfig.IsCloud, websiteAudit, settings.AuditDataDirectory);
                errorMessage = "Dalrotix could not find this project's data folder " + websiteAudit.DataDirectoryPath
                    + ". Check that the folder exists and can be reached, then try again.";
            }

            if (errorMessage != null)
            {
                result = new WebsiteAuditCreationResult(websiteAudit)
                {
                    IsError = true,
                    ErrorMessage = errorMessage
                };
            }

            return errorMessage != null;
        }

        /// <summary>
        /// A project with no path gets a new folder under the configured audit data directory, or
        /// under the fallback data directory when that is not writable. The folder and its Files
        /// subfolder are then created if absent.
        /// </summary>
        private void EnsureProjectDirectoriesExist(WebsiteAudit websiteAudit)
        {
            var totalStopwatch = Stopwatch.StartNew();
            _logger.Information("Starting creation of project directories");

            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            // The name is computed before the check but used only when no path is stored. For an
            // existing path it is just that folder's own name.
            var projectDirectoryName = GetOrCreateUniqueDirectoryPath(websiteAudit);

            if (string.IsNullOrEmpty(websiteAudit.DataDirectoryPath))
            {
                // A project that has not stored its data anywhere yet records where it is being
                // given a home. When the configured audit data directory cannot be written to,
                // the fallback data directory is used instead.
                var auditDataDirectory = settings.AuditDataDirectory;
                // Writability is checked only when a new path is being chosen. An existing project
                // keeps its stored location even if it can no longer be written, and the later
                // existence checks report a missing folder.
                if (!DirectoryManager.IsWritable(auditDataDirectory))
                {
                    _logger.Warning(
                        "Configured audit data directory {AuditDataDirectory} is not writable; storing this project under {FallbackDataDirectory} instead. The project keeps that location permanently.",
                        auditDataDirectory, _dalrotixConfig.DataDirectories.DataDirectory);
                    auditDataDirectory = _dalrotixConfig.DataDirectories.DataDirectory;
                }
                // The folder name comes from the project's Id and the current time, which is why
                // the insert must assign the Id first.
                websiteAudit.DataDirectoryPath = Path.Combine(auditDataDirectory, projectDirectoryName);
                _logger.Information("Resolved new project data directory {DataDirectoryPath}", websiteAudit.DataDirectoryPath);
            }

            CreateProjectDirectories(_logger, websiteAudit);
            _logger.Information("Completed creating project directories in {TotalElapsedMs}ms", totalStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Creates the project's data and Files directories.
        /// Throws when the location cannot be written to - callers decide how that is reported.
        /// </summary>
        internal static void CreateProjectDirectories(Serilog.ILogger logger, WebsiteAudit websiteAudit)
        {
            // One stopwatch covers both steps, so the second logged time includes the first.
            var stepStopwatch = Stopwatch.StartNew();

            if (!Directory.Exists(websiteAudit.DataDirectoryPath))
            {
                DirectoryManager.CreateDirectory(websiteAudit.DataDirectoryPath, logger);
                logger.Information("Created data directory {DataDirectoryPath} in {ElapsedMs}ms",
                    websiteAudit.DataDirectoryPath, stepStopwatch.ElapsedMilliseconds);
            }

            // FileDirectoryPath is always reset to the Files folder directly inside
            // DataDirectoryPath before that folder is checked.
            SetProjectFilePath(websiteAudit);

            if (!Directory.Exists(websiteAudit.FileDirectoryPath))
            {
                DirectoryManager.CreateDirectory(websiteAudit.FileDirectoryPath, logger);
                logger.Information("Created file directory {FileDirectoryPath} in {ElapsedMs}ms",
                    websiteAudit.FileDirectoryPath, stepStopwatch.ElapsedMilliseconds);
            }
        }

        public static void SetProjectFilePath(WebsiteAudit websiteAudit)
        {
            websiteAudit.FileDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, "Files");
        }

        public static void SetWebsiteAuditCrawlFilePath(WebsiteAuditCrawl websiteAuditCrawl)
        {
            websiteAuditCrawl.FileDirectoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "Files");
        }

        /// <summary>
        /// Creates the audit's data and Files directories.
        /// Throws when the location cannot be written to - callers decide how that is reported.
        /// </summary>
        public static void EnsureAuditDirectoriesExist(DalrotixConfig dalrotixConfig, WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Only a crawl with no stored path gets a new folder, under the project folder; a
            // crawl with a path is assumed to have one and only Files is ensured. The project's
            // DataDirectoryPath must already be set.
            var auditDirName = GetOrCreateUniqueDirectoryPath(websiteAuditCrawl);

            if (websiteAuditCrawl.DataDirectoryPath.IsNullOrEmpty())
            {
                websiteAuditCrawl.DataDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, auditDirName);
                if (!Directory.Exists(websiteAuditCrawl.DataDirectoryPath))
                {
                    DirectoryManager.CreateDirectory(websiteAuditCrawl.DataDirectoryPath);
                }
            }

            SetWebsiteAuditCrawlFilePath(websiteAuditCrawl);

            if (!Directory.Exists(websiteAuditCrawl.FileDirectoryPath))
            {
                DirectoryManager.CreateDirectory(websiteAuditCrawl.FileDirectoryPath);
            }
        }

        /// <summary>
        /// An existing path yields its last segment, so repeated calls give the same name. With no
        /// path, a new name is made from the Id and the current time.
        /// </summary>
        public static string GetOrCreateUniqueDirectoryPath(WebsiteAudit websiteAudit) =>
            string.IsNullOrEmpty(websiteAudit.DataDirectoryPath)
                ? CreateUniqueDirectoryPath(websiteAudit.Id)
                : new DirectoryInfo(websiteAudit.DataDirectoryPath).Name;

        public static string GetOrCreateUniqueDirectoryPath(WebsiteAuditCrawl websiteAuditCrawl) =>
            websiteAuditCrawl.DataDirectoryPath.IsNullOrEmpty()
                ? CreateUniqueDirectoryPath(websiteAuditCrawl.Id)
                : new DirectoryInfo(websiteAuditCrawl.DataDirectoryPath).Name;

        /// <summary>
        /// IntHash of the current ticks followed by the Id is formatted invariantly and any leading
        /// minus is removed, so the name is digits only; a hash of -2048 becomes 2048. Calls at
        /// different ticks give different names for the same Id.
        /// </summary>
        public static string CreateUniqueDirectoryPath(long anyId) =>
            StringHasher.IntHash($"{DateTime.Now.Ticks}{anyId}").ToString(CultureInfo.InvariantCulture).TrimStart('-');

        /// <summary>
        /// Loads a project for a re-run. It lines up the settings URL with the project URL, drops
        /// URL-list and sitemap files that no longer exist on disk, flags what was dropped, and
        /// merges the global ignored hints into the settings.
        /// </summary>
        public WebsiteAuditSyncResult GetSyncedWebsiteAudit(long websiteAuditId)
        {
            var websiteAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditId));
            websiteAudit.DeserializeAll();

            var result = new WebsiteAuditSyncResult(websiteAudit);

            // When the project URL has changed, the latest crawl's settings are adopted if that
            // crawl used the new URL; otherwise only the settings URL is overwritten. In both
            // cases the project row is saved.
            if (websiteAudit.Url != websiteAudit.Settings.Url)
            {
                var websiteAuditCrawl = _mainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAudit.LatestWebsiteAuditCrawlId));
                websiteAuditCrawl?.DeserializeAll();

                if (websiteAuditCrawl != null && websiteAudit.Url == websiteAuditCrawl.Settings.Url)
                {
                    websiteAudit.Settings = websiteAuditCrawl.Settings;
                }
                else
                {
                    websiteAudit.Settings.Url = websiteAudit.Url;
                }

                websiteAudit.Serialize();

                var updateWebsiteAuditCommand = new UpdateWebsiteAuditCommand(websiteAudit);
                _mainDatabaseSession.ExecuteCommand(updateWebsiteAuditCommand);
            }

            // Success is assumed from here and withdrawn only by the missing-file checks below.
            result.IsSuccess = true;

            //Check URL Include and Exclude files exists before re-running audit
            if (websiteAudit.Settings.CrawlUrlList && websiteAudit.Settings.UrlListFiles.HasItems())
            {
                var validUrlListFiles = new List<UrlSourceFile>();
                foreach (var urlSourceFile in websiteAudit.Settings.UrlListFiles)
                {
                    if (File.Exists(urlSourceFile.FilePath))
                    {
                        validUrlListFiles.Add(urlSourceFile);
                    }
                }

                // Any missing file makes the result an error with success false. If both lists
                // have gaps, the sitemap message replaces the URL-list one, while both Missing
                // flags stay set.
                if (websiteAudit.Settings.UrlListFiles.Count != validUrlListFiles.Count)
                {
                    result.ErrorMessage = "URL List Files Missing";
                    result.IsError = true;
                    result.UrlListFilesMissing = true;
                    result.IsSuccess = false;
                }

                // The settings keep only files that still exist; for example, three listed files
                // with one deleted leave two.
                websiteAudit.Settings.UrlListFiles.Clear();
                websiteAudit.Settings.UrlListFiles = validUrlListFiles;
            }

            // Check XML Sitemap files exists before re-running audit
            if (websiteAudit.Settings.CrawlSitemaps && websiteAudit.Settings.XmlSitemapFiles.HasItems())
            {
                var validSitemapFiles = new List<UrlSourceFile>();
                foreach (var urlSourceFile in websiteAudit.Settings.XmlSitemapFiles)
                {
                    if (File.Exists(urlSourceFile.FilePath))
                    {
                        validSitemapFiles.Add(urlSourceFile);
                    }
                }

                if (websiteAudit.Settings.XmlSitemapFiles.Count != validSitemapFiles.Count)
                {
                    result.ErrorMessage = "XML Sitemap Files Missing";
                    result.IsError = true;
                    result.XmlSitemapFilesMissing = true;
                    result.IsSuccess = false;
                }

                websiteAudit.Settings.XmlSitemapFiles.Clear();
                websiteAudit.Settings.XmlSitemapFiles = validSitemapFiles;
            }

            // Runs for every project after the file checks, and changes only the settings object
            // in memory.
            SyncIgnoredHints(websiteAudit.Settings);

            return result;
        }

        /// <summary>
        /// Adds each globally ignored hint to the settings' IgnoredHints unless it is already there
        /// or listed in UnIgnoredHints. For example, global A, B and C, with the audit ignoring A
        /// and un-ignoring C, yields A and B.
        /// </summary>
        public static void SyncIgnoredHints(WebsiteAuditCrawlSettings websiteAuditCrawlSettings)
        {
            //Sync Ignored Hints
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            if (settings.IgnoredHints.IsNotNullOrEmpty())
            {
                // Entries are split on each character of Environment.NewLine with empty entries
                // dropped. The merged list is always written back joined with a single LF.
                var allIgnoredHints = settings.IgnoredHints
                    .Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();

                if (allIgnoredHints != null)
                {
                    List<string> websiteAuditIgnoredHints = null;
                    if (websiteAuditCrawlSettings.IgnoredHints.IsNotNullOrEmpty())
                    {
                        websiteAuditIgnoredHints = websiteAuditCrawlSettings.IgnoredHints.Split(Environment.NewLine.ToCharArray(),
                            StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    if (websiteAuditIgnoredHints == null) websiteAuditIgnoredHints = new List<string>();

                    List<string> websiteAuditUnIgnoredHints = null;
                    if (websiteAuditCrawlSettings.UnIgnoredHints.IsNotNullOrEmpty())
                    {
                        websiteAuditUnIgnoredHints = websiteAuditCrawlSettings.UnIgnoredHints.Split(Environment.NewLine.ToCharArray(),
                            StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    if (websiteAuditUnIgnoredHints == null) websiteAuditUnIgnoredHints = new List<string>();

                    // Hints are compared by exact, case-sensitive string equality.
                    foreach (var ignoredHint in allIgnoredHints)
                    {
                        //only want to add ignored hints that don't exist and have not been unignored
                        if (!websiteAuditIgnoredHints.Contains(ignoredHint) && !websiteAuditUnIgnoredHints.Contains(ignoredHint))
                        {
                            websiteAuditIgnoredHints.Add(ignoredHint);
                        }
                    }

                    websiteAuditCrawlSettings.IgnoredHints = string.Join("\n", websiteAuditIgnoredHints);
                }
            }
        }
        
        /// <summary>
        /// Copies each crawl list file into the crawl's Files folder and repoints the crawl entry
        /// at the copy. It then copies the file into the project's Files folder when no file of
        /// that name is there, recording that path on the matching project entry. Failures are
        /// logged and the loop moves on.
        /// </summary>
        private void CopyFiles(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl, List<UrlSourceFile> websiteAuditFiles, List<UrlSourceFile> websiteAuditCrawlFiles)
        {
            try
            {
                if (!websiteAuditCrawlFiles.HasItems())
                {
                    return;
                }

                // The project list is padded so index i exists for every crawl file. Three crawl
                // files against one project file add two blank entries; an empty project list
                // becomes a new list of three blanks.
                var numberOfUrlSourceFileBlanksToIntroduce = 0;

                if (!websiteAuditFiles.HasItems())
                {
                    websiteAuditFiles = new List<UrlSourceFile>(websiteAuditCrawlFiles.Count);
                    numberOfUrlSourceFileBlanksToIntroduce = websiteAuditCrawlFiles.Count;
                }
                else if(websiteAuditFiles.Count < websiteAuditCrawlFiles.Count)
                {
                    numberOfUrlSourceFileBlanksToIntroduce = websiteAuditCrawlFiles.Count - websiteAuditFiles.Count;
                }

                for (var i = 0; i < numberOfUrlSourceFileBlanksToIntroduce; i++)
                {
                    websiteAuditFiles.Add(new UrlSourceFile());
                }

                var websiteAuditCrawlFilesDestinationDirectory = websiteAuditCrawl.FileDirectoryPath;
                _logger.Information("Copy Files: Checking Audit Files");

                _logger.Information("Copy Files: Audit Destination Directory {Destination}", websiteAuditCrawlFilesDestinationDirectory);
                _logger.Information("Copy Files: Project Destination Directory {Destination}", websiteAudit.FileDirectoryPath);

                for (var i = 0; i < websiteAuditCrawlFiles.Count; i++)
                {
                    var websiteAuditCrawlFileToCopy = websiteAuditCrawlFiles[i];
                    var websiteAuditFile = websiteAuditFiles[i];

                    // Null entries and entries with no path are skipped. Only the file name is
                    // kept for both destination paths.
                    if (websiteAuditCrawlFileToCopy != null && !websiteAuditCrawlFileToCopy.FilePath.IsNullOrEmpty())
                    {
                        var fileName = Path.GetFileName(websiteAuditCrawlFileToCopy.FilePath);
                        try
                        {
                            // A missing source skips the whole entry, including the project copy.
                            if (!File.Exists(websiteAuditCrawlFileToCopy.FilePath))
                            {
                                _logger.Warning("Copy Audit Files: Source file does not exist: {FilePath} for crawl id {WebsiteAuditCrawlId}", websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                                continue;
                            }

                            var destinationFilePath = Path.Combine(websiteAuditCrawl.FileDirectoryPath, fileName);
                            _logger.Information("Copy Audit Files: Copying file from {FilePath} to {DestinationFilePath}", websiteAuditCrawlFileToCopy.FilePath, destinationFilePath);
                            using(Stream source = File.Open(websiteAuditCrawlFileToCopy.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using(FileStream destination = File.Create(destinationFilePath))
                                {
                                    source.CopyTo(destination);
                                }
                                // After the copy, the crawl entry points at the copy, so the
                                // project copy below reads from the crawl folder.
                                websiteAuditCrawlFileToCopy.FilePath = destinationFilePath;
                                _logger.Information("Copy Audit Files: Successfully copied file from {FilePath} to {DestinationFilePath}", websiteAuditCrawlFileToCopy.FilePath, destinationFilePath);
                            }
                        }
                        catch (IOException ioEx)
                        {
                            // IO errors are logged at Error on Cloud and at Warning locally.
                            // Either way execution continues to the project copy for the same
                            // entry.
                            if (_dalrotixConfig.IsCloud)
                            {
                                _logger.Error(ioEx, "Copy Audit Files: IOException when copying audit crawl URL List/Sitemap file {FileName} from {FilePath} for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                            }
                            else
                            {
                                _logger.Warning(ioEx, "Copy Audit Files: IOException when copying audit crawl URL List/Sitemap file {FileName} from {FilePath} for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Copy Audit Files: Exception when copying audit crawl URL List/Sitemap file {FileName} from {FilePath} for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                        }

                        //Copy to audit directory
                        try
                        {
                            var websiteAuditFilePath = Path.Combine(websiteAudit.FileDirectoryPath, fileName);
                            _logger.Information("Copy Project Files: Checking Project File {FileName} Exists", websiteAuditFilePath);

                            // An existing project file of the same name is left untouched, and the
                            // project entry keeps its current path.
                            if (!File.Exists(websiteAuditFilePath))
                            {
                                // If the crawl copy did not happen, the entry still names the
                                // original source, so the project copy reads from there.
                                if (!File.Exists(websiteAuditCrawlFileToCopy.FilePath))
                                {
                                    _logger.Warning("Copy Project Files: Source file does not exist for audit copy: {FilePath} for audit id {WebsiteAuditId}", websiteAuditCrawlFileToCopy.FilePath, websiteAudit.Id);
                                    continue;
                                }

                                _logger.Information("Copy Project Files: Copying file from {FilePath} to audit directory {DestinationFilePath}", websiteAuditCrawlFileToCopy.FilePath, websiteAuditFilePath);
                                
                                using(Stream source = File.Open(websiteAuditCrawlFileToCopy.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    using(FileStream destination = File.Create(websiteAuditFilePath))
                                    {
                                        source.CopyTo(destination);
                                    }
                                    websiteAuditFile.FilePath = websiteAuditFilePath;
                                    _logger.Information("Copy Project Files: Successfully copied file from {FilePath} to audit directory {DestinationFilePath}", websiteAuditCrawlFileToCopy.FilePath, websiteAuditFilePath);
                                }
                                
                            }
                            else
                            {
                                _logger.Information("Copy Project Files: Project File {Destination} already", websiteAuditFilePath);

                            }
                        }
                        catch (IOException ioEx)
                        {
                            if (_dalrotixConfig.IsCloud)
                            {
                                _logger.Error(ioEx, "Copy Project Files: IOException when copying project URL List/Sitemap file {FileName} from {FilePath} to audit directory for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                            }
                            else
                            {
                                _logger.Warning(ioEx, "Copy Project Files: IOException when copying project URL List/Sitemap file {FileName} from {FilePath} to audit directory for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Copy Project Files: Exception when copying project URL List/Sitemap file {FileName} from {FilePath} to audit directory for crawl id {WebsiteAuditCrawlId}", fileName, websiteAuditCrawlFileToCopy.FilePath, websiteAuditCrawl.Id);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Copy Files: Exception when copying audit crawl URL List/Sitemap files for crawl id {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Fetches the site's sitemaps from Search Console and stores them in the crawl's own
        /// database. Any failure, including a failed credential fetch or token refresh, is only
        /// logged, so crawl creation carries on.
        /// </summary>
        private void SaveGoogleSearchConsoleSitemaps(ProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl)
        {
            try
            {
                // Check if GSC is enabled for this audit
                if (!websiteAuditCrawl.Settings.DoGoogleSearchConsole)
                {
                    return;
                }

                // Get the Google Account
                var gscAccountId = websiteAuditCrawl.Settings.GoogleSearchConsoleSettings?.GoogleAccountId;
                // A null or zero account id leaves no account to authenticate with, so nothing is
                // fetched.
                if (!gscAccountId.HasValue || gscAccountId.Value == 0)
                {
                    return;
                }

                var googleSearchConsoleSettings = websiteAuditCrawl.Settings.GoogleSearchConsoleSettings;
                var masterDbSession = _mainDatabaseSession;
                
                // Get the Google Account from the master database
                var googleAccount = masterDbSession.Query(new GetGoogleAccountByIdQuery(gscAccountId.Value));

                // Authenticate with Google
                var googleCredentialsClient = new GoogleCredentialsClient(_logger);
                // Credentials for the stored account are fetched from the server, and its access
                // token is refreshed before the Search Console client is built.
                var credentialsResponse = googleCredentialsClient.GetGoogleCredentialsFromServer(googleAccount);
                var authClient = new GoogleAuthenticationClient(credentialsResponse.GoogleCredentials, credentialsResponse.GoogleSheetsCredentials);
                authClient.RefreshAccessToken(googleAccount);

                var siteUri = googleSearchConsoleSettings.SiteUrl.TryCreateUri();

                // Create Google Search Console client
                var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
                var gscClient = new GoogleSearchConsoleClient(siteUri, settings, googleAccount, settings.MachineId, _logger);
                
                // Fetch the sitemaps from GSC
                var sitemaps = gscClient.FetchSitemaps(siteUri);

                // The sitemap rows go to the per-audit database session passed in, not to the main
                // database.
                processDatabaseSession.ExecuteCommand(new InsertGoogleSearchConsoleSitemaps(websiteAuditCrawl, sitemaps));
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Failed to save Google Search Console sitemaps for {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Puts a crawl back in the queue to retry only its failed URLs. Progress and statistics
        /// are cleared, a new crawled log is created, and both databases and the statistics cache
        /// are updated. Returns false after logging instead of throwing.
        /// </summary>
        public static bool ReAuditFailed(Serilog.ILogger logger, IMainDatabaseSession mainDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, DalrotixConfig dalrotixConfig)
        {
            var processLogger = logger
                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id);
            processLogger.Information("Re-auditing failed URLs.");

            try
            {
                websiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                // A re-audit is never scheduled, whatever the original crawl was.
                websiteAuditCrawl.Scheduled = false;
                websiteAuditCrawl.ReAuditFailedUrls = true;
                
                //Reset progress states for re-audit
                var parsedXmlSitemaps = websiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps;
                // ParsedXmlSitemaps is saved before ResetStates and restored after it, so sitemap
                // progress survives while the other progress states are cleared.
                websiteAuditCrawl.WebsiteAuditProgress.ResetStates();
                websiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = parsedXmlSitemaps;
                websiteAuditCrawl.ProcessCompletion = 0;
                websiteAuditCrawl.CompletionPercentage = 0;
                websiteAuditCrawl.State = null;
                websiteAuditCrawl.SerializedJobProcessStatistics = null;

                var crawledLogFactoryOptions = CrawledLogFactoryOptions.Create(websiteAuditCrawl, dalrotixConfig.IsCloud);
                // The crawled log is rebuilt from options taken from the crawl and the Cloud
                // setting.
                websiteAuditCrawl.CrawledLog = CrawledLogFactory.Create(logger, crawledLogFactoryOptions, dalrotixConfig);
                
                //Remove old job process statistics
                var removeProcessStatisticsdbSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, logger);
                // Old statistics are deleted from the crawl's own database, and the stop reason
                // from the main database, before the crawl row is saved.
                removeProcessStatisticsdbSession.ExecuteCommand(new DeleteProcessStatisticsCommand());

                //Remove reason for stop
                mainDatabaseSession.ExecuteCommand(new RemoveReasonForStopCommand(websiteAuditCrawl));
                
                websiteAuditCrawl.Serialize();
                //Update webauditcrawl in main database
                mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

                //Reset job process statistics static cache
                var websiteAuditorProcessStatistics = WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawl.Id);
                // The cached statistics entry is set to Starting, so the cache no longer reports
                // the previous run's job status.
                websiteAuditorProcessStatistics.JobStatus = "Starting";
                WebsiteAuditorProcessStatisticsCache.Update(websiteAuditCrawl.Id, websiteAuditorProcessStatistics);

                return true;
            }
            catch (Exception ex)
            {
                processLogger.Error(ex, "Error occurred whilst setting up failed URLs re-audit.");
            }

            return false;
        }
    }
}
