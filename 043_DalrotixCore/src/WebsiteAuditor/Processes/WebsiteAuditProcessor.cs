/*
 * Runs one website audit crawl from setup to completion. OnInitialize loads the audit, gets a
 * licensed run configuration, lays the crawl's own settings over it, and then builds the URI
 * cache, link parser, robots rules, page scheduler and cookie jar. AddProcesses uses that shared
 * state, together with the crawl's saved progress flags, to choose which crawl, report and export
 * processes to queue. OnStart and OnFinish record status and times, and OnComplete writes results
 * to both databases and sends notifications. Pause, Stop, Cancel and Dispose share one guarded
 * teardown that runs its body at most once. While the crawl is Running, a one-shot timer re-armed
 * every five minutes reports progress to the license service.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Timers;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Api;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Shopify;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Http;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Frontend.Commands;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Data.Cqrs;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using static Dalrotix.Core.Exporting.S3ExportsFeature;

namespace Dalrotix.Core.WebsiteAuditor.Processes;

/// <inheritdoc />
public sealed class WebsiteAuditProcessor : Processor
{
    /// <summary>
    /// The same template goes to both the repeated-event filter and the logger, so the filter and
    /// the log refer to one event for audit-log update failures.
    /// </summary>
    private const string UpdateWebsiteAuditLogFailedTemplate = "Error updating website audit log for crawl {WebsiteAuditCrawlId}";

    /// <summary>
    /// Set in InitWebsiteAuditPageScheduler from the crawl's cache type. It is null until
    /// OnInitialize reaches that step, and OnComplete sets it back to null, so every use outside
    /// setup goes through null-conditional access.
    /// </summary>
    private IWebsiteAuditPageScheduler _pageScheduler = null!;

    /// <summary>
    /// Robots rules for the crawl's root URL and for any internal subdomains. GetRobotsDotText
    /// builds them once the URI cache exists, and DisposeSchedulerAndCaches disposes them.
    /// </summary>
    private SchedulerRobotsDotText _robotsDotText = null!;

    /// <summary>
    /// The configuration returned by the license service, with the crawl's settings laid over it.
    /// It stays null when licensing fails in OnInitialize, so RepeatedEvents and OnComplete test it
    /// before use.
    /// </summary>
    private IWebsiteAuditorConfiguration _configuration = null!;

    /// <summary>
    /// Assigned only after a subscription license has been found. It serves both the periodic
    /// audit-log update and the final CanViewReport call.
    /// </summary>
    private ILicenseClient _licenseClient = null!;

    /// <summary>
    /// Created in OnInitialize, started in OnStart and re-armed by its own Elapsed handler.
    /// DisposeWebsiteAuditLogUpdater sets it to null, so later teardown calls find nothing to stop.
    /// </summary>
    private System.Timers.Timer? _websiteAuditLogUpdater;

    /// <summary>
    /// Lets StopDisposeAndCleanUp run its body once, even when Pause, Stop, Cancel or Dispose race
    /// each other on different threads.
    /// </summary>
    private readonly System.Threading.Lock _cleanedUpLock = new();

    /// <summary>
    /// Orders the timer thread's choice to log a failure against OnComplete setting _countsWritten
    /// and flushing suppressed counts. Each side sees the flag and the flush as one step.
    /// </summary>
    private readonly System.Threading.Lock _countsLock = new();

    /// <summary>
    /// Built in InitConfigurations and shared by the robots rules, the link parser and every crawl
    /// process created in AddProcesses. DisposeSchedulerAndCaches clears it.
    /// </summary>
    private Dalrotix.Core.Uris.UriCache _uriCache = null!;

    private Dalrotix.Core.WebsiteAuditor.Links.HtmlLinkParser _htmlLinkParser = null!;

    /// <summary>
    /// Built before the URI cache because the cache options and AddSubdomainRobotsTxtContent both
    /// read it.
    /// </summary>
    private Crawler.DecisionMakers.SubdomainDecisionMaker _subdomainDecisionMaker = null!;

    /// <summary>
    /// Handles recovery from HTTP 429 responses. It is null when creation failed or after disposal,
    /// and every caller uses null-conditional access, so an audit without it keeps running.
    /// </summary>
    private Crawler.RateLimiting.Integration.RateLimitRecoveryHost? _rateLimitRecovery;

    /// <summary>
    /// Holds the status the crawl had before OnInitialize switched it to Initializing.
    /// CreateRateLimitRecoveryHost compares it with Paused to tell the recovery host whether this
    /// run resumes a pause.
    /// </summary>
    private WebsiteAuditorStatus _initialStatus;

    /// <summary>
    /// Set in the finally block of StopDisposeAndCleanUp even when cleanup threw, so a failed
    /// teardown is never tried a second time.
    /// </summary>
    private bool _cleanedUp;

    /// <summary>
    /// Ensures SendWebhooks sends its notifications only once per processor instance, however many
    /// times completion paths call it.
    /// </summary>
    private bool _webhooksSent;

    /// <summary>
    /// Stays false until OnComplete has flushed the suppressed-event counts. After that, every
    /// audit-log update failure is logged directly and skips the repeat filter, because there is no
    /// later flush to report it.
    /// </summary>
    private bool _countsWritten;

    /// <summary>
    /// Initializes a new instance of the <see cref="WebsiteAuditProcessor"/> class.
    /// </summary>
    /// <param name="websiteAuditCrawl">The current state of the website audit crawl.</param>
    /// <param name="dalrotixConfig">Configuration settings for the DalroTix WebsiteAuditor.</param>
    /// <param name="license">The license associated with the DalroTix WebsiteAuditor.</param>
    /// <param name="mainDatabaseSession">The session for accessing the main database.</param>
    /// <param name="processDatabaseSession">The session for accessing process-specific database operations.</param>
    /// <param name="logger">The logger for logging information and errors during processing.</param>
    public WebsiteAuditProcessor(
        WebsiteAuditCrawl websiteAuditCrawl,
        DalrotixConfig dalrotixConfig,
        SubscriptionLicense license,
        IMainDatabaseSession mainDatabaseSession,
        IProcessDatabaseSession processDatabaseSession,
        ILogger logger) : base(
            websiteAuditCrawl,
            dalrotixConfig,
            license,
            mainDatabaseSession,
            processDatabaseSession,
            logger)
    {
        // Uses a null-conditional Id so a null crawl only logs a null value here. OnInitialize is
        // the step that stops the run when the crawl is null.
        Logger.Information(
            "Initializing website audit processor with audit ID {WebsiteAuditCrawlId}",
            websiteAuditCrawl?.Id);
    }

    /// <summary>
    /// Stops and disposes the timer, then clears the field so a second teardown call does nothing.
    /// Exceptions are logged and not rethrown, so the cleanup steps after this one still run.
    /// </summary>
    private void DisposeWebsiteAuditLogUpdater()
    {
        try
        {
            _websiteAuditLogUpdater?.Stop();
            _websiteAuditLogUpdater?.Dispose();
            _websiteAuditLogUpdater = null;
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error disposing website audit log updater for crawl {WebsiteAuditCrawlId}",
                WebsiteAuditCrawl?.Id);
        }
    }

    /// <summary>
    /// Called from both OnComplete and StopDisposeAndCleanUp, so each step must cope with running
    /// twice: the statistics cache entry is removed by id, timer disposal is null-safe, and pooled
    /// objects are returned again.
    /// </summary>
    private void CleanUpAndStopResources()
    {
        try
        {
            // Remove from cache to free memory
            if (WebsiteAuditCrawl != null)
            {
                WebsiteAuditorProcessStatisticsCache.Remove(WebsiteAuditCrawl.Id);
            }

            DisposeWebsiteAuditLogUpdater();
            WebsiteAuditCrawl?.ReturnPooledObjectsToPools();
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error during cleanup of resources for crawl {WebsiteAuditCrawlId}",
                WebsiteAuditCrawl?.Id);
        }
    }

    /// <summary>
    /// Disposes the scheduler and the robots rules and empties the URI cache. Errors are logged and
    /// swallowed so StopDisposeAndCleanUp still goes on to release the process database session.
    /// </summary>
    private void DisposeSchedulerAndCaches()
    {
        try
        {
            _pageScheduler?.Dispose();
            _uriCache?.Clear();
            _robotsDotText?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error during clear up of cached resources for crawl {WebsiteAuditCrawlId}",
                WebsiteAuditCrawl?.Id);
        }
    }

    /// <summary>
    /// Builds a progress report from the crawl's current status, audited URL count, import id and
    /// audit-log id, and sends it synchronously to the license service. Subscription and user ids
    /// come from the global settings, and a missing value becomes zero through GetValueOrDefault.
    /// </summary>
    private ViewReportResponse UpdateWebsiteAuditLog()
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        var request = new LicensedReportRequest
        {
            SubscriptionLicenseId = settings.SubscriptionLicenseId.GetValueOrDefault(),
            UserId = settings.UserId.GetValueOrDefault(),
            Status = WebsiteAuditCrawl.Status.ToString().SplitCamelCase(),
            Urls = WebsiteAuditCrawl.NumberOfAuditedUrls,
            ImportId = WebsiteAuditCrawl.ImportedId,
            WebsiteAuditLogId = WebsiteAuditCrawl.WebsiteAuditLogId,
        };

        // Prefers the hint statistics already serialized on the crawl. The live object is
        // serialized only when that string is empty, and when both are missing the request carries
        // no hint data.
        if (WebsiteAuditCrawl.SerializedHintStatistics.IsNotNullOrEmpty())
        {
            request.HintStatistics = WebsiteAuditCrawl.SerializedHintStatistics;
        }
        else if (WebsiteAuditCrawl.HintStatistics is not null)
        {
            request.HintStatistics = WebsiteAuditCrawl.HintStatistics.Serialize();
        }

        return _licenseClient.UpdateWebsiteAuditLog(request);
    }

    /// <summary>
    /// Evaluated on every access. It gives a log for the current configuration, or
    /// RepeatedEventLog.None while the configuration is still null, so an early failure can still
    /// be filtered without dereferencing null.
    /// </summary>
    private RepeatedEventLog RepeatedEvents => _configuration is not null
        ? RepeatedEventLog.For(_configuration)
        : RepeatedEventLog.None;

    /// <summary>
    /// The timer is created here but not started. With AutoReset false, each interval raises
    /// Elapsed once, and the handler decides whether to re-arm it. This way, a slow license call
    /// can never overlap the next tick.
    /// </summary>
    private void InitializeAuditTimers()
    {
        _websiteAuditLogUpdater = new System.Timers.Timer
        {
             Interval = 300000, // Every 5 minutes
             AutoReset = false,
        };
        _websiteAuditLogUpdater.Elapsed += this.WebsiteAuditLogUpdater;
    }

    /// <summary>
    /// Raised on a thread-pool thread. When the crawl is not Running, it returns without re-arming,
    /// so a pause, stop or finish ends the periodic reporting for good until something calls Start
    /// again.
    /// </summary>
    private void WebsiteAuditLogUpdater(object sender, ElapsedEventArgs e)
    {
        if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Running)
        {
            return;
        }

        try
        {
            UpdateWebsiteAuditLog();
        }
        catch (Exception ex)
        {
            // Logging depends on the phase. Before OnComplete flushes counts, the repeat filter
            // decides whether this failure is logged or only counted. Afterwards, _countsWritten
            // is true and every failure is logged. The lock keeps this choice from racing with the
            // flush.
            bool emit;
            using (_countsLock.EnterScope())
            {
                emit = _countsWritten
                    || RepeatedEvents.ShouldLog(Logger, UpdateWebsiteAuditLogFailedTemplate, ex);
            }

            if (emit)
            {
                Logger.Error(
                    ex,
                    UpdateWebsiteAuditLogFailedTemplate,
                    WebsiteAuditCrawl?.Id);
            }
        }

        // Status is checked again after the network call because the crawl may have been paused or
        // finished while the request ran. The timer is re-armed only if the crawl is still
        // Running.
        if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Running)
        {
            _websiteAuditLogUpdater?.Start();
        }
    }

    /// <summary>
    /// Prepares the run in a fixed order: migrate, load, set status, license, overlay settings,
    /// build helpers, persist. A null crawl or a null audit only logs and returns. A licensing
    /// failure, a null configuration or a failed storefront password each mark the audit Errored
    /// before returning, so AddProcesses can never run against a half-built configuration.
    /// </summary>
    internal override void OnInitialize()
    {
        Logger.Information(
            "Starting initialization of website audit processor for audit {WebsiteAuditCrawlId}",
            WebsiteAuditCrawl?.Id);

        if (WebsiteAuditCrawl is null)
        {
            Logger.Error("WebsiteAuditCrawl is null in WebsiteAuditor OnInitialize");
            return;
        }

        // Both schemas are migrated before the first query, so the GetWebsiteAuditQuery below and
        // later commands run against current tables.
        MainDatabaseSession.Migrate();
        ProcessDatabaseSession.Migrate();

        WebsiteAudit = MainDatabaseSession.Query(
            new GetWebsiteAuditQuery(WebsiteAuditCrawl.WebsiteAuditId));

        if (WebsiteAudit is null)
        {
            Logger.Error(new Exception("WebsiteAudit is null in WebsiteAuditor OnInitialize"),
                "WebsiteAudit is null in WebsiteAuditor OnInitialize for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            return;
        }

        // The timer must exist before OnStart, which starts it. Here it is only created, so no
        // reports go out during setup.
        InitializeAuditTimers();

        // A resumed crawl clears its earlier stop reason in the main database, so a resume is not
        // reported as still stopped.
        if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.ResumeRequested or WebsiteAuditorStatus.Resuming)
        {
            MainDatabaseSession.ExecuteCommand(
                 new RemoveReasonForStopCommand(WebsiteAuditCrawl));
        }

        // Expands the audit's stored serialized data into its object properties. The Shopify
        // header, password and exclusion steps below read those properties.
        WebsiteAudit.DeserializeAll();

        SqliteSqlBuilder.Clear();

        HtmlTemplates.HtmlTemplateClassifier.Init();

        // The pre-setup status is kept in a local and in a field before it is overwritten.
        // InitializeJobProcessStatistics reads the local to pick "Resuming" or "Starting", and the
        // field later drives the rate-limit host's paused flag.
        var initialStatus = WebsiteAuditCrawl.Status;
        _initialStatus = initialStatus;
        WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Initializing;
        WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;

        // Writes the Initializing status to the main database right away, so observers see the
        // crawl is being set up while the license call below is still running.
        UpdateWebsiteAuditCrawlState();

        // A crawl audited with an older version gets a second migration of its process database
        // after the status change is persisted.
        if (WebsiteAuditCrawl.WasAuditedWithPreviousVersion())
        {
            Logger.Information("WebsiteAuditCrawl was audited with previous version... migrating audit now.");
            ProcessDatabaseSession.Migrate();
        }

        // These fill-ins run before BuildRunConfiguration, because that call serializes Settings
        // into the license request. The log id, URL and top-level domain therefore reach the
        // server.
        WebsiteAuditCrawl.Settings.WebsiteAuditLogId = WebsiteAuditCrawl.WebsiteAuditLogId;

        if (WebsiteAuditCrawl.Settings.Url.IsNullOrEmpty())
        {
            WebsiteAuditCrawl.Settings.Url = WebsiteAuditCrawl.Url;
        }

        // The top-level domain falls back to the audit-level value only when the crawl has none
        // and the audit does. A crawl-level value is never overwritten.
        if (WebsiteAuditCrawl.Settings.Tld.IsNullOrEmpty() && WebsiteAudit.Settings.Tld.IsNotNullOrEmpty())
        {
            WebsiteAuditCrawl.Settings.Tld = WebsiteAudit.Settings.Tld;
        }

        List<ContentSearchItem> contentSearchItems;

        try
        {
            // A missing subscription license is thrown as an exception so that it and any
            // license-server error share one catch. That catch logs and calls MarkAuditAsErrored,
            // which uses its default license-failure reason.
            var licenseClientContext = StaticServiceProvider.Common.LicenseClientContext;

            var subscriptionLicense = licenseClientContext.GetSubscriptionLicense();

            if (subscriptionLicense is null)
            {
                throw new Exception("Dalrotix license information missing or invalid");
            }

            _licenseClient = licenseClientContext.LicenseClient;

            _configuration = BuildRunConfiguration(
                _licenseClient, subscriptionLicense, WebsiteAuditCrawl, Settings.UserId);
        }
        catch (Exception canViewReportException)
        {
            Logger.Error(
                canViewReportException,
                "Audit not started. Could not validate license or connect to license server for crawl {WebsiteAuditCrawlId} at {Url}",
                WebsiteAuditCrawl.Id,
                WebsiteAuditCrawl.Url
            );
            MarkAuditAsErrored();
            return;
        }

        // A configuration call can return without throwing yet give null. Without this guard, the
        // settings overlay below would dereference it.
        if (_configuration is null)
        {
            Logger.Error(
                "Configuration is null after initialization, marking audit as errored for crawl {WebsiteAuditCrawlId}",
                WebsiteAuditCrawl.Id);
            MarkAuditAsErrored();
            return;
        }

        // The match on the literal "Custom" is ordinal and case-sensitive. When it matches, the
        // custom user agent wins, and an empty one falls back to the built-in browser-style string
        // passed through FixUserAgent. The robots user agent becomes the custom bot value, or the
        // lowercase default when that is empty. Any other setting only passes the configured user
        // agent through FixUserAgent.
        if (WebsiteAuditCrawl.Settings.UserAgentString.Equals("Custom", StringComparison.Ordinal))
        {
            _configuration.UserAgentString = string.IsNullOrEmpty(WebsiteAuditCrawl.Settings.CustomUserAgent) ?
                                             UserAgentFixer.FixUserAgent(
                                                 "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)") :
                                             WebsiteAuditCrawl.Settings.CustomUserAgent;

            _configuration.RobotsDotTextUserAgentString = WebsiteAuditCrawl.Settings.CustomBotUserAgent.IsNotNullOrEmpty() ? WebsiteAuditCrawl.Settings.CustomBotUserAgent : "dalrotix";
        }
        else
        {
            _configuration.UserAgentString = UserAgentFixer.FixUserAgent(_configuration.UserAgentString);
        }

        // An empty robots user agent becomes "*", the robots.txt wildcard group, so robots rules
        // are still matched against something.
        if (string.IsNullOrEmpty(_configuration.RobotsDotTextUserAgentString))
        {
            _configuration.RobotsDotTextUserAgentString = "*";
        }

        // A second check, case-insensitive, for a configuration whose user agent is itself
        // "Custom". This can happen when the crawl setting was not exactly "Custom" and so skipped
        // the branch above. Both user agents are then reset to the defaults.
        if (_configuration.UserAgentString.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Warning("User Agent is set to Custom. Defaulting to Dalrotix Desktop User Agent.");
            _configuration.UserAgentString = UserAgentFixer.FixUserAgent(
                "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)");
            _configuration.RobotsDotTextUserAgentString = "dalrotix";
        }

        // The log id in the returned configuration takes priority. It is written back to the crawl
        // and persisted straight away, so the periodic reports and the final report use the same
        // id.
        WebsiteAuditCrawl.WebsiteAuditLogId = _configuration.WebsiteAuditLogId;
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlLogIdCommand(WebsiteAuditCrawl));

        // From here the crawl's saved settings overwrite the server-supplied configuration field
        // by field. A later assignment to the same field wins over an earlier one.
        _configuration.DoTechnologiesAudit = WebsiteAuditCrawl.Settings.DoTechnologies;
        _configuration.GoogleAnalyticsUrlLimit = WebsiteAuditCrawl.Settings.GoogleAnalyticsUrlLimit;
        _configuration.GoogleSearchConsoleUrlLimit = WebsiteAuditCrawl.Settings.GoogleSearchConsoleUrlLimit;
        _configuration.GoogleAnalyticsSettings.UrlLimit = WebsiteAuditCrawl.Settings.GoogleAnalyticsUrlLimit;
        _configuration.GoogleSearchConsoleSettings.UrlLimit = WebsiteAuditCrawl.Settings.GoogleSearchConsoleUrlLimit;
        _configuration.GoogleSearchConsoleSettings.FetchKeywords = WebsiteAuditCrawl.Settings.DoKeywordsAnalysis;
        _configuration.EnableCookies = WebsiteAuditCrawl.Settings.RequiresCookies;
        _configuration.SaveDisallowedUrls = WebsiteAuditCrawl.Settings.DoSaveDisallowedUrls;
        _configuration.ChromeSettings.WaitUntilNavigation = WebsiteAuditCrawl.Settings.WaitUntilNavigation;
        _configuration.ChromeSettings.LoadTimeout = WebsiteAuditCrawl.Settings.ChromeLoadTimeout;
        _configuration.ChromeSettings.HtmlRenderWaitMs = WebsiteAuditCrawl.Settings.HtmlRenderWaitMs;

        // Sample audits replace the depth limit with the configuration's sample depth. Other audit
        // types keep the server-supplied maximum crawl depth.
        if (WebsiteAuditCrawl.Settings.AuditType is WebsiteAuditType.Sample)
        {
            _configuration.MaxCrawlDepth = _configuration.SampleCrawlMaximumCrawlDepth;
        }

        // A crawl saved before this setting existed has null, which defaults to blocking
        // third-party tracking scripts.
        _configuration.BlockThirdPartyTrackingScripts =
            WebsiteAuditCrawl.Settings.BlockThirdPartyTrackingScripts ?? true;

        // ResourceBlocking has to be set before SetBlockedUrlPatterns and
        // BlockThirdPartyPlatforms, because both read it. A null setting becomes a fresh default
        // settings object.
        _configuration.ResourceBlocking = WebsiteAuditCrawl.Settings.ResourceBlocking ?? new ResourceBlockingSettings();
        _configuration.SetBlockedUrlPatterns();
        this.BlockThirdPartyPlatforms();

        _configuration.GoogleAnalyticsSettings.IsVersion4 = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.IsVersion4;
        _configuration.GoogleAnalyticsSettings.GA4Account = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.GA4Account;
        _configuration.GoogleAnalyticsSettings.GA4DataStreamId = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.GA4DataStreamId;
        _configuration.GoogleAnalyticsSettings.GA4DimensionFilterName = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.GA4DimensionFilterName;
        _configuration.GoogleAnalyticsSettings.GA4DimensionFilterValue = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.GA4DimensionFilterValue;
        _configuration.GoogleAnalyticsSettings.GA4Property = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings.GA4Property;
        _configuration.GoogleAnalyticsSettings = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings;
        _configuration.IsFormsAuthenticationEnabled = WebsiteAuditCrawl.Settings.IsFormsAuthentication;
        _configuration.CrawlUrlList = WebsiteAuditCrawl.Settings.CrawlUrlList;
        _configuration.CrawlGoogleAnalytics = WebsiteAuditCrawl.Settings.CrawlGoogleAnalytics;
        _configuration.CrawlGoogleSearchConsole = WebsiteAuditCrawl.Settings.CrawlGoogleSearchConsole;
        _configuration.CrawlSitemaps = WebsiteAuditCrawl.Settings.CrawlSitemaps;
        _configuration.CrawlWebsite = WebsiteAuditCrawl.Settings.CrawlWebsite;

        _configuration.UrlListFiles = WebsiteAuditCrawl.Settings.UrlListFiles;

        // Path correction runs only when URL-list crawling is on and at least one file is listed.
        // An empty or null list skips the whole block.
        if (_configuration.CrawlUrlList && WebsiteAuditCrawl.Settings.UrlListFiles is { Count: > 0 })
        {
            // Proactively create directory structure and correct file paths for URL list files
            // This prevents FileNotFoundException when files from cloud storage are loaded after AWS
            // cleanup
            WebsiteAuditManager.SetProjectFilePath(WebsiteAudit);
            // Both helpers run before the loop, which reads WebsiteAudit.FileDirectoryPath to
            // build each target path.
            WebsiteAuditManager.SetWebsiteAuditCrawlFilePath(WebsiteAuditCrawl);

            var filePathUpdated = false;
            var urlListFiles = WebsiteAuditCrawl.Settings.UrlListFiles;

            Logger.Information(
                "Starting URL list file path correction for WebsiteAuditCrawl {WebsiteAuditCrawlId} with {FileCount} files",
                WebsiteAuditCrawl.Id, urlListFiles.Count);

            // Each file is handled on its own. An I/O, permission or path error on one file is
            // logged, and the loop moves on to the next.
            foreach (UrlSourceFile file in urlListFiles)
            {
                // This check sits outside the per-file try, so a null entry throws out of
                // OnInitialize and is not logged and skipped.
                ArgumentNullException.ThrowIfNull(file, nameof(file));

                if (file.FilePath.IsNullOrEmpty())
                    continue;

                // Only the file name is kept. For a file at some other directory with name
                // list.csv, the target becomes the audit directory joined with list.csv.
                string fileName = Path.GetFileName(file.FilePath);

                try
                {
                    // An empty audit directory throws ArgumentException here. The general catch
                    // below logs it per file.
                    ArgumentException.ThrowIfNullOrEmpty(WebsiteAudit.FileDirectoryPath,
                        nameof(WebsiteAudit.FileDirectoryPath));
                    string auditFilePath = Path.Combine(WebsiteAudit.FileDirectoryPath, fileName);

                    // Only attempt to move if paths are different
                    if (!string.Equals(auditFilePath, file.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // There are three outcomes when the paths differ. If a copy already sits
                        // at the target, only the reference is changed. If the source still
                        // exists, it is moved. If neither exists, an error is logged and the path
                        // is left as it was. Paths that already match, compared
                        // case-insensitively, need no action.
                        if (File.Exists(auditFilePath))
                        {
                            // File already exists at target location, just update the reference
                            file.FilePath = auditFilePath;
                            filePathUpdated = true;
                            Logger.Information("Updated file path reference for {FileName} to existing audit directory location", fileName);
                        }
                        else if (File.Exists(file.FilePath))
                        {
                            MoveUrlListFileWithLogging(Logger, file, auditFilePath, fileName);
                            filePathUpdated = true;
                        }
                        else
                        {
                            Logger.Error(
                                "URL list file {FileName} not found at either current path {CurrentPath} or expected audit path {ExpectedPath} for WebsiteAuditCrawl {WebsiteAuditCrawlId}",
                                fileName, file.FilePath, auditFilePath, WebsiteAuditCrawl.Id);
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error(ex,
                        "Access denied when processing URL list file {FileName} for WebsiteAuditCrawl {WebsiteAuditCrawlId}. Check file permissions",
                        fileName, WebsiteAuditCrawl.Id);
                }
                catch (DirectoryNotFoundException ex)
                {
                    Logger.Error(ex,
                        "Directory not found when processing URL list file {FileName} for WebsiteAuditCrawl {WebsiteAuditCrawlId}. Directory: {FileDirectoryPath}",
                        fileName, WebsiteAuditCrawl.Id, WebsiteAudit.FileDirectoryPath);
                }
                catch (PathTooLongException ex)
                {
                    Logger.Error(ex,
                        "Path too long when processing URL list file {FileName} for WebsiteAuditCrawl {WebsiteAuditCrawlId}. Path length exceeded system limits",
                        fileName, WebsiteAuditCrawl.Id);
                }
                catch (IOException ex)
                {
                    Logger.Error(ex,
                        "IO error when processing URL list file {FileName} for WebsiteAuditCrawl {WebsiteAuditCrawlId}. File may be in use or disk may be full",
                        fileName, WebsiteAuditCrawl.Id);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex,
                        "Unexpected error when processing URL list file {FileName} for WebsiteAuditCrawl {WebsiteAuditCrawlId}",
                        fileName, WebsiteAuditCrawl.Id);
                }
            }

            // The logged value is a boolean that is true when at least one file path was changed,
            // not a count of files.
            Logger.Information(
                "Completed URL list file path correction for WebsiteAuditCrawl {WebsiteAuditCrawlId}. Files processed: {ProcessedStatus}",
                WebsiteAuditCrawl.Id, filePathUpdated);

            // The entries were changed in place in the crawl's own list, so the crawl settings
            // already hold the new paths. The same list is also set on the audit-level settings,
            // but only when something changed.
            if (filePathUpdated)
            {
                WebsiteAudit.Settings.UrlListFiles = urlListFiles;
            }
        }

        _configuration.EntireSiteIsAmp = WebsiteAuditCrawl.Settings.EntireSiteIsAmp;
        _configuration.XmlSitemapFiles = WebsiteAuditCrawl.Settings.XmlSitemapFiles;
        _configuration.ContentAreaDomCssSelector = WebsiteAuditCrawl.Settings.ContentAreaDomCssSelector;
        _configuration.HeaderDomCssSelector = WebsiteAuditCrawl.Settings.HeaderDomCssSelector;
        _configuration.NavigationDomCssSelector = WebsiteAuditCrawl.Settings.NavigationDomCssSelector;
        _configuration.FooterDomCssSelector = WebsiteAuditCrawl.Settings.FooterDomCssSelector;
        _configuration.AsideDomCssSelector = WebsiteAuditCrawl.Settings.AsideDomCssSelector;
        _configuration.BreadcrumbsDomCssSelector = WebsiteAuditCrawl.Settings.BreadcrumbsDomCssSelector;
        _configuration.ShouldCrawlParameters = WebsiteAuditCrawl.Settings.CrawlParameters;
        _configuration.ShouldCrawlLazyLoadImages = WebsiteAuditCrawl.Settings.CrawlLazyLoadImages;
        _configuration.CollectHttpResponseDataWhenExceptionThrown = WebsiteAuditCrawl.Settings.CollectHttpResponseDataWhenClientExceptionThrown;
        _configuration.IncludedParameters = WebsiteAuditCrawl.Settings.IncludedParameters;
        _configuration.AcceptsHeadRequests = WebsiteAuditCrawl.Settings.AcceptsHeadRequests;
        _configuration.IsStagingSite = WebsiteAuditCrawl.Settings.StagingSite;
        _configuration.TryFixingHtml = WebsiteAuditCrawl.Settings.TryFixingHtml;
        _configuration.CrawlNoindexedUrls = WebsiteAuditCrawl.Settings.AuditNoindexedUrls;
        _configuration.ContentExtractionItems = WebsiteAuditCrawl.Settings.ContentExtractionItems;
        this.ConfigureJavaScriptSnippets();
        _configuration.RewriteStagingCanonicalUrls = WebsiteAuditCrawl.Settings.RewriteStagingCanonicalUrls;
        _configuration.HttpAuthType = WebsiteAuditCrawl.Settings.HttpAuthType;
        _configuration.IsHttpAuthenticationEnabled = WebsiteAuditCrawl.Settings.EnableHttpAuthentication;
        _configuration.HttpUsername = WebsiteAuditCrawl.Settings.HttpUsername;
        _configuration.HttpPassword = WebsiteAuditCrawl.Settings.HttpPassword;
        _configuration.DoUrlInspection = WebsiteAuditCrawl.Settings.DoUrlInspection;
        _configuration.InfiniteScroll = WebsiteAuditCrawl.Settings.EnableInfiniteScroll;
        _configuration.ExcludedLinkDomCssSelectors = WebsiteAuditCrawl.Settings.ExcludedLinkDomCssSelectors;

        // Forces the new accessibility rule set on the crawl's own settings before handing them to
        // the configuration, so the flag is also kept when the settings are saved.
        WebsiteAuditCrawl.Settings.AxeSettings.NewRuleSet = true;
        _configuration.AxeSettings = WebsiteAuditCrawl.Settings.AxeSettings;

        // Rebuilds the content search items from the process database and the settings. A null
        // result becomes an empty list, so search code never sees null.
        contentSearchItems = ContentSearcher.RebuildContentSearchItems(ProcessDatabaseSession, WebsiteAuditCrawl.Settings);
        _configuration.ContentSearchItems = contentSearchItems ?? [];
        _configuration.DoContentExtraction = WebsiteAuditCrawl.Settings.DoContentExtraction;
        _configuration.DoContentSearch = WebsiteAuditCrawl.Settings.DoContentSearch;
        _configuration.DoStructuredData = WebsiteAuditCrawl.Settings.DoSchema;
        _configuration.KeepStyleSheetQueryStringParams = WebsiteAuditCrawl.Settings.KeepStyleSheetQueryStringParams;
        _configuration.KeepJavaScriptQueryStringParams =
            WebsiteAuditCrawl.Settings.KeepJavaScriptQueryStringParams;
        _configuration.MaxPageSizeInBytes = 16000000; // Hardcoded figure at 16MB
        _configuration.ParametersToRemove = WebsiteAuditCrawl.Settings.RewriteParametersToRemove;
        _configuration.RemoveAllParameters = WebsiteAuditCrawl.Settings.RewriteRemoveAllParameters;
        _configuration.LowerCaseUris = WebsiteAuditCrawl.Settings.RewriteLowerCaseUris;
        _configuration.IgnoredHints = WebsiteAuditCrawl.Settings.IgnoredHints;
        _configuration.UnIgnoredHints = WebsiteAuditCrawl.Settings.UnIgnoredHints;

        // Check if audit has proxy settings. If not, use the user's proxy settings.
        var env = StaticServiceProvider.Common.SettingsHelper.Settings;
        // Falls back to the machine-wide proxy only when the crawl defines no proxy host and the
        // machine settings have both a host and a port above zero. For example, an empty crawl
        // host with machine host set and port 8080 copies all five proxy values, while port 0
        // copies nothing.
        if (WebsiteAuditCrawl.Settings.ProxyHost.IsNullOrEmpty()
            && env.ProxyHost.IsNotNullOrEmpty()
            && env.ProxyPort > 0)
        {
            _configuration.LocalProxyPort = env.LocalProxyPort;
            _configuration.ProxyHost = env.ProxyHost;
            _configuration.ProxyPort = env.ProxyPort;
            _configuration.ProxyUsername = env.ProxyUsername;
            _configuration.ProxyPassword = env.ProxyPassword;
        }

        // The bot crawler cannot run the browser-based audits, so accessibility, code coverage and
        // front-end audits are turned off whatever the settings say.
        if (WebsiteAuditCrawl.Settings.CrawlerType is CrawlerType.Bot)
        {
            _configuration.DoAccessibilityAudit = false;
            _configuration.DoCodeCoverageAudit = false;
            _configuration.DoFrontEndAudit = false;
        }

        // In cloud mode the page limit is capped. For example, a configured 500000 with a cloud
        // maximum of 100000 becomes 100000. The desktop edition keeps the configured value.
        if (DalrotixConfig.IsCloud && _configuration.MaxPagesToCrawl > DalrotixConfig.MaximumUrlsPerCrawl)
        {
            _configuration.MaxPagesToCrawl = DalrotixConfig.MaximumUrlsPerCrawl;
        }
        _configuration.IsHttpRequestAutoRedirectsEnabled = WebsiteAuditCrawl.Settings.FollowAllRedirects;
        _configuration.DoSimilarContent = WebsiteAuditCrawl.Settings.DoNearDuplicateContent;
        _configuration.CheckSpellings = WebsiteAuditCrawl.Settings.SpellChecker;
        _configuration.CheckSpellingsAuto = WebsiteAuditCrawl.Settings.SpellCheckerAuto;
        _configuration.CheckSpellingsLanguageCode = WebsiteAuditCrawl.Settings.SpellCheckerLanguageCode;
        _configuration.ContentAreaDomNotCssSelector = WebsiteAuditCrawl.Settings.ContentAreaDomNotCssSelector;
        _configuration.SaveContent = WebsiteAuditCrawl.Settings.SaveContent;
        _configuration.ChromeSettings.ScreenCapturePath = WebsiteAuditCrawl.Settings.ScreenShotSavePath;
        _configuration.DoResponseVsRender = WebsiteAuditCrawl.Settings.DoResponseVsRender;

        // This order matters. Links analysis can force SubdomainConfiguration to Exclude, so it
        // must run after the subdomain settings are copied. Shopify exclusions, further down,
        // merge into the ExcludedUrls set here.
        this.ConfigureExcludeAndIncludeSettings();
        this.ConfigureSubdomainSettings();
        this.ConfigureLinksAnalysis();
        this.ConfigureShopifyHttpHeaders();

        // On a failed storefront password, ConfigureShopifyPasswordAuth has already marked the
        // audit Errored. Returning here skips the scheduler, the cookie jar and the persistence
        // steps below.
        if (!this.ConfigureShopifyPasswordAuth())
        {
            return;
        }

        // Applied after the password step, which may have forced cookies on, and given the stored
        // storefront password.
        SignedInSessionIsolation.Apply(WebsiteAuditCrawl.Settings, _configuration, WebsiteAuditCrawl.ShopifyPassword);
        this.ConfigureShopifyExclusions();

        // A missing HTML save configuration becomes a default one. When HTML saving is on and a
        // save directory is set, an index file is always added.
        _configuration.HtmlSaveConfiguration = WebsiteAuditCrawl.Settings.HtmlSaveConfiguration ?? new HtmlSaveConfiguration();
        if (_configuration.SaveHtml && _configuration.HtmlSaveConfiguration.SaveDirectory.IsNotNullOrEmpty())
        {
            // Add index file by default
            _configuration.HtmlSaveConfiguration.AddIndexFile = true;
        }

        // No specified path? Default to false...
        if (WebsiteAuditCrawl.Settings.ScreenShotSavePath.IsNullOrEmpty())
        {
            _configuration.ChromeSettings.DoScreenCapture = false;
        }

        // Screenshots go into a folder per host and per crawl creation time. A host a.b.c becomes
        // a_b_c, and the time folder is year_month_day_hour_minute, with no zero padding on any
        // part. The separator follows the operating system.
        if (_configuration.ChromeSettings.DoScreenCapture)
        {
            // Enforce unique Screenshot Path per project and Crawl
            Uri baseUri = new(WebsiteAuditCrawl.Url);
            string dir = $"{WebsiteAuditCrawl.Created.Year}_{WebsiteAuditCrawl.Created.Month}_{WebsiteAuditCrawl.Created.Day}_{WebsiteAuditCrawl.Created.Hour}_{WebsiteAuditCrawl.Created.Minute}";
            if (OperatingSystem.IsWindows())
            {
                _configuration.ChromeSettings.ScreenCapturePath = $"{_configuration.ChromeSettings.ScreenCapturePath}\\{baseUri.DnsSafeHost.Replace(".", "_")}\\{dir}\\";
            }
            else
            {
                _configuration.ChromeSettings.ScreenCapturePath = $"{_configuration.ChromeSettings.ScreenCapturePath}/{baseUri.DnsSafeHost.Replace(".", "_")}/{dir}/";
            }
        }

        // Cloud runs write the finished configuration as JSON to site.config in the crawl's data
        // directory. This happens before EnsureAuditDirectoriesExist below, so the write can fail
        // on a first run.
        if (DalrotixConfig.IsCloud)
        {
            try
            {
                var configJson = _configuration.Serialize();
                File.WriteAllText(Path.Combine(WebsiteAuditCrawl.DataDirectoryPath, "site.config"), configJson);
            }
            catch
            {
                // Silent fail if directories cannot be added yet
            }
        }

        WebsiteAuditManager.EnsureAuditDirectoriesExist(DalrotixConfig, WebsiteAudit, WebsiteAuditCrawl);

        // Uses the status captured before it was overwritten with Initializing, so a
        // resume-requested crawl restores its statistics as "Resuming".
        this.InitializeJobProcessStatistics(initialStatus);

        // Needs the complete configuration: the URI cache, link parser and robots rules all read
        // settings finalized above. CreateCrawledLog then assigns a factory-built log and copies
        // its counts onto the crawl.
        this.InitConfigurations();
        this.CreateCrawledLog();

        // Picks the scheduler after the cloud page cap, because each scheduler takes
        // MaxPagesToCrawl from the configuration at construction.
        this.InitWebsiteAuditPageScheduler();

        // The cookie jar is built from the finished configuration and filled from the process
        // database, so cookies saved by an earlier run are available again.
        this.InitCookieJar();

        ProcessDatabaseSession.ExecuteCommand(new CreateUrlHashIndexCommand());

        // Clears any scheduled deletion and any earlier stop or pause reason, so a resumed crawl
        // no longer looks stopped or due for deletion.
        WebsiteAuditCrawl.DeleteAt = null;
        WebsiteAuditCrawl.StoppedReason = string.Empty;
        WebsiteAuditCrawl.PausedReason = string.Empty;

        // The crawl is serialized in two steps before the process-data command runs, so the main
        // database receives the latest in-memory state.
        WebsiteAuditCrawl.Serialize();
        UpdateWebsiteAuditCrawlProcessDataCommand.Serialize(WebsiteAuditCrawl);
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));

        // Recounts this audit's crawls from the main database, so the new crawl is included before
        // the audit is serialized.
        WebsiteAudit.NumberOfCrawls = MainDatabaseSession.Query(new GetWebsiteAuditCrawlsCountQuery(WebsiteAudit.Id));
        WebsiteAudit.Serialize();

        // Last setup steps: persist the status, send a first progress report to the license
        // service, and mirror the audit and crawl into the process database.
        UpdateWebsiteAuditCrawlState();
        this.UpdateWebsiteAuditLog();

        this.SaveWebsiteAuditAndCrawlToAuditDatabase();
    }

    /// <summary>
    /// Sends the crawl's URL, serialized settings, pre-audit results and recorded version parts to
    /// the license service, and gets a typed configuration back. Init then re-bases the
    /// configuration on the crawl's URL, and the crawl-level performance flag is applied.
    /// Exceptions from the client pass to the caller.
    /// </summary>
    internal static IWebsiteAuditorConfiguration BuildRunConfiguration(
        ILicenseClient licenseClient,
        SubscriptionLicense subscriptionLicense,
        WebsiteAuditCrawl websiteAuditCrawl,
        int? userId)
    {
        var request = new LicensedConfigurationRequest(subscriptionLicense)
                      {
                          Url = websiteAuditCrawl.Url,
                          UserId = userId,
                          Settings = websiteAuditCrawl.Settings.Serialize(),
                          PreAudit = websiteAuditCrawl.PreAuditResults.Serialize(),
                          VersionMajor = websiteAuditCrawl.VersionMajor,
                          VersionMinor = websiteAuditCrawl.VersionMinor,
                          VersionBuild = websiteAuditCrawl.VersionBuild
                      };

        var config = licenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);

        // Come back to previous crawl URL given it may have changed during import
        config.Init(websiteAuditCrawl.Url);

        // Performance insights is a flag stored on the crawl, so apply it to the fetched configuration.
        config.PerformanceInsightsEnabled = websiteAuditCrawl.PerformanceInsightsEnabled;

        return config;
    }

    /// <summary>
    /// The source path is captured before the file moves, so the log shows where it came from.
    /// File.Move throws if the target already exists; the caller takes this path only after
    /// checking that the target is absent. FilePath is updated only after a successful move.
    /// </summary>
    internal static void MoveUrlListFileWithLogging(ILogger logger, UrlSourceFile file,
        string auditFilePath, string fileName)
    {
        var sourcePath = file.FilePath;
        File.Move(file.FilePath, auditFilePath);
        file.FilePath = auditFilePath;
        logger.Information(
            "Moved URL list file {FileName} from {SourcePath} to audit directory {TargetPath}",
            fileName, sourcePath, auditFilePath);
    }

    /// <summary>
    /// Restores saved statistics when the crawl has any. It marks them "Resuming" or "Starting"
    /// from the status captured before setup, and publishes them to the shared cache. When no
    /// statistics were saved, it only raises a status update.
    /// </summary>
    private void InitializeJobProcessStatistics(WebsiteAuditorStatus initialStatus)
    {
        if (!string.IsNullOrEmpty(WebsiteAuditCrawl.SerializedJobProcessStatistics))
        {
            var statistics = WebsiteAuditCrawl.SerializedJobProcessStatistics.AsMemory().Deserialize<WebsiteAuditorProcessStatistics>();

            if (initialStatus == WebsiteAuditorStatus.ResumeRequested)
            {
                statistics.JobStatus = "Resuming";
            }
            else
            {
                statistics.JobStatus = "Starting";
            }

            // The cache is updated before the crawled-log restore. If the restore below fails
            // silently, observers still see the new job status.
            WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, statistics);

            try
            {
                if (statistics.CrawledLog != null)
                {
                    CrawledLog = statistics.CrawledLog;
                    // Each item already in the restored log is passed to AddQueuedItem, so the log
                    // treats earlier entries as queued again for this run.
                    for (var i = 0; i < statistics.CrawledLog.Items.Count; i++)
                    {
                        var item = CrawledLog.Items[i];
                        CrawledLog.AddQueuedItem(item);
                    }
                }

                // When no log came from the statistics, a new one is built from the factory, so
                // the statistics always carry a non-null log afterwards.
                if (CrawledLog == null)
                {
                    CreateCrawledLog();
                }

                statistics.CrawledLog = CrawledLog;
                WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, statistics);
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            InvokeUpdateStatusUpdate();
        }
    }

    /// <summary>
    /// Copies the audit's storefront signature values onto the crawl and makes sure the three
    /// matching request headers exist with those values. Header names are matched by exact, ordinal
    /// comparison. Every matching header is updated, and any missing name is added.
    /// </summary>
    private void ConfigureShopifyHttpHeaders()
    {
        // Check if any Shopify-related values exist on WebsiteAudit
        if (WebsiteAudit.ShopifySignature.IsNullOrEmpty() &&
            WebsiteAudit.ShopifySignatureInput.IsNullOrEmpty() &&
            WebsiteAudit.ShopifySignatureAgent.IsNullOrEmpty())
        {
            Logger.Information("No Shopify HTTP headers added");
            return;
        }

        Logger.Information("Adding Shopify HTTP headers to configuration");

        // Copy WebsiteAudit Shopify properties to WebsiteAuditCrawl
        WebsiteAuditCrawl.ShopifySignature = WebsiteAudit.ShopifySignature;
        WebsiteAuditCrawl.ShopifySignatureInput = WebsiteAudit.ShopifySignatureInput;
        WebsiteAuditCrawl.ShopifySignatureAgent = WebsiteAudit.ShopifySignatureAgent;

        var signatureFound = false;
        var signatureInputFound = false;
        var signatureAgentFound = false;

        // Check existing custom headers for Shopify headers
        foreach (var header in _configuration.CustomHeaders)
        {
            if (header.Name.Equals("Signature", StringComparison.Ordinal))
            {
                signatureFound = true;
                header.Value = WebsiteAuditCrawl.ShopifySignature!;
                Logger.Information("Updated existing 'Signature' custom header");
            }
            else if (header.Name.Equals("Signature-Input", StringComparison.Ordinal))
            {
                signatureInputFound = true;
                header.Value = WebsiteAuditCrawl.ShopifySignatureInput!;
                Logger.Information("Updated existing 'Signature-Input' custom header");
            }
            else if (header.Name.Equals("Signature-Agent", StringComparison.Ordinal))
            {
                signatureAgentFound = true;
                header.Value = WebsiteAuditCrawl.ShopifySignatureAgent!;
                Logger.Information("Updated existing 'Signature-Agent' custom header");
            }
        }

        // Add missing Shopify headers
        if (!signatureFound)
        {
            _configuration.CustomHeaders.Add(new CustomHeader
            {
                Name = "Signature",
                Value = WebsiteAuditCrawl.ShopifySignature
            });
            Logger.Information("Added new 'Signature' custom header");
        }

        if (!signatureInputFound)
        {
            _configuration.CustomHeaders.Add(new CustomHeader
            {
                Name = "Signature-Input",
                Value = WebsiteAuditCrawl.ShopifySignatureInput
            });
            Logger.Information("Added new 'Signature-Input' custom header");
        }

        if (!signatureAgentFound)
        {
            _configuration.CustomHeaders.Add(new CustomHeader
            {
                Name = "Signature-Agent",
                Value = WebsiteAuditCrawl.ShopifySignatureAgent
            });
            Logger.Information("Added new 'Signature-Agent' custom header");
        }

        Logger.Information(
            "Shopify HTTP headers configuration completed. SignatureFound: {SignatureFound}, SignatureInputFound: {SignatureInputFound}, SignatureAgentFound: {SignatureAgentFound}",
            signatureFound, signatureInputFound, signatureAgentFound);

        // Add custom headers to HttpHeaders dictionary so they are collected from responses
        _configuration.HttpHeaders ??= new(StringComparer.Ordinal);
        // Every custom header with both a name and a value is also put into HttpHeaders, so those
        // header names are collected from responses. A header added above with a null value is
        // skipped here. A dictionary that is still missing is created with an ordinal comparer.
        foreach (var header in _configuration.CustomHeaders)
        {
            if (!string.IsNullOrEmpty(header.Name) && !string.IsNullOrEmpty(header.Value))
            {
                _configuration.HttpHeaders[header.Name] = header.Value;
            }
        }
    }

    /// <summary>
    /// Returns false only when a storefront password applies and authentication fails. In that case
    /// the audit is marked Errored with the failure reason appended, and OnInitialize stops.
    /// Without a password, or when the URL does not apply, it returns true and changes nothing
    /// else.
    /// </summary>
    private bool ConfigureShopifyPasswordAuth()
    {
        WebsiteAuditCrawl.ShopifyPassword = WebsiteAudit.ShopifyPassword;

        if (!ShopifyPasswordAuthenticator.AppliesTo(WebsiteAuditCrawl.Url, WebsiteAuditCrawl.ShopifyPassword))
        {
            return true;
        }

        this.Logger.Information(
            "Authenticating against Shopify storefront password gate for {Url}",
            WebsiteAuditCrawl.Url);

        // The password unlock relies on session cookies, so force cookies on for the crawl.
        _configuration.EnableCookies = true;
        WebsiteAuditCrawl.Settings.RequiresCookies = true;

        var result = ShopifyPasswordAuthenticator.Authenticate(
            WebsiteAuditCrawl.Url,
            WebsiteAuditCrawl.ShopifyPassword,
            _configuration,
            this.Logger);

        if (result.Succeeded)
        {
            this.Logger.Information("Shopify password authentication succeeded");
            return true;
        }

        this.MarkAuditAsErrored("Shopify password authentication failed. "
            + result.FailureReason);

        return false;
    }

    /// <summary>
    /// Merges the default storefront exclusions into the configured excluded URLs. When the merge
    /// adds nothing, both lists are left untouched. Otherwise the merged list replaces the
    /// configuration value and the crawl setting, so the exclusions persist.
    /// </summary>
    private void ConfigureShopifyExclusions()
    {
        if (!ShopifyCrawlDefaults.AppliesTo(WebsiteAuditCrawl.Url, WebsiteAudit))
        {
            return;
        }

        var (excludedUrls, added) = ShopifyCrawlDefaults.MergeExcludedPaths(
            _configuration.ExcludedUrls);

        if (added.Count == 0)
        {
            this.Logger.Information("Shopify defaults already present in excluded URLs; nothing to add");
            return;
        }

        _configuration.ExcludedUrls = excludedUrls;
        WebsiteAuditCrawl.Settings.ExcludedUrlList = excludedUrls;

        this.Logger.Information(
            "Added {ExclusionCount} Shopify default exclusions: {Paths}",
            added.Count,
            added);
    }

    /// <summary>
    /// Chooses the scheduler from the crawl's stored cache type: frontier SQLite, plain SQLite, or
    /// in-memory for any other value. Each one receives the first-in-first-out flag, the process
    /// database, the crawl and the page limit.
    /// </summary>
    private void InitWebsiteAuditPageScheduler()
    {
        if (WebsiteAuditCrawl.CacheType == PageSchedulerCacheType.FrontierSqlite)
        {
            Logger.Information("Using frontier log scheduler");
            _pageScheduler = new WebsiteAuditPageFrontierScheduler(
                _configuration.FirstInFirstOut,
                ProcessDatabaseSession,
                WebsiteAuditCrawl,
                Logger) { MaxPagesToCrawl = _configuration.MaxPagesToCrawl };
        }
        else if (WebsiteAuditCrawl.CacheType == PageSchedulerCacheType.Sqlite)
        {
            Logger.Information("Using SQLite cache");
            _pageScheduler = new WebsiteAuditPageSqliteCacheScheduler(
                _configuration.FirstInFirstOut,
                ProcessDatabaseSession,
                WebsiteAuditCrawl,
                Logger) { MaxPagesToCrawl = _configuration.MaxPagesToCrawl };
        }
        else
        {
            Logger.Information("Using memory caches");
            _pageScheduler = new WebsiteAuditPageSchedulerInMemory(
                _configuration.FirstInFirstOut,
                ProcessDatabaseSession,
                WebsiteAuditCrawl,
                Logger) { MaxPagesToCrawl = _configuration.MaxPagesToCrawl };
        }
    }

    /// <summary>
    /// Snippets are on only for browser crawls with the setting enabled. When the configuration's
    /// crawler is a browser and excluded link selectors exist, the default snippets are added and
    /// snippets are forced on, even if the user left them off. A zero-count result leaves the
    /// earlier choice as it was.
    /// </summary>
    private void ConfigureJavaScriptSnippets()
    {
        _configuration.DoJavaScriptSnippets =
            WebsiteAuditCrawl.Settings is { DoJavaScriptSnippets: true, CrawlerType: CrawlerType.Browser };

        _configuration.JavaScriptSnippetItems = WebsiteAuditCrawl.Settings.JavaScriptSnippetItems ?? [];

        if (_configuration.CrawlerType is CrawlerType.Browser
            && _configuration.ExcludedLinkDomCssSelectors.IsNotNullOrEmpty())
        {
            _configuration.JavaScriptSnippetItems ??= new List<JavaScriptSnippetItem>();

            var defaultSnippetItems = DefaultCrawlerJavaScriptSnippets.GetSnippets(_configuration, Logger);

            if (defaultSnippetItems.Count > 0)
            {
                _configuration.DoJavaScriptSnippets = true;
                _configuration.JavaScriptSnippetItems.AddRange(defaultSnippetItems);
            }
        }
    }

    /// <summary>
    /// Copies the exclusion and inclusion lists from the crawl settings as they are.
    /// ConfigureShopifyExclusions later merges defaults into ExcludedUrls.
    /// </summary>
    private void ConfigureExcludeAndIncludeSettings()
    {
        _configuration.ExcludedUrls = WebsiteAuditCrawl.Settings.ExcludedUrlList;
        _configuration.ExcludedExternalUrlList = WebsiteAuditCrawl.Settings.ExcludedExternalUrlList;
        _configuration.ExcludedHtmlHosts = WebsiteAuditCrawl.Settings.ExcludedHtmlHostList;
        _configuration.ExcludedResourceHosts = WebsiteAuditCrawl.Settings.ExcludedResourceHostList;

        _configuration.IncludeUrls = WebsiteAuditCrawl.Settings.IncludeUrlList;
        _configuration.SecondaryIncludeUrls = WebsiteAuditCrawl.Settings.SecondaryIncludeUrlList;
        _configuration.IncludedParameters = WebsiteAuditCrawl.Settings.IncludedParameters;
    }

    /// <summary>
    /// Without an SEO audit, link location analysis, external URLs and subdomains are all switched
    /// off, whatever the subdomain settings chosen just before.
    /// </summary>
    private void ConfigureLinksAnalysis()
    {
        if (!_configuration.DoSeoAudit)
        {
            _configuration.LinkAnalysis = false;
            _configuration.ExternalUrls = false;
            _configuration.SubdomainConfiguration = SubdomainConfiguration.Exclude;
        }
    }

    /// <summary>
    /// Subdomain settings are initialized on the crawl first, so the configuration copies a
    /// resolved value, and older inclusion data is converted before the exclusions are copied.
    /// </summary>
    private void ConfigureSubdomainSettings()
    {
        WebsiteAuditCrawl.Settings.InitSubdomainConfiguration();
        _configuration.SubdomainConfiguration = WebsiteAuditCrawl.Settings.SubdomainConfiguration;
        this.BuildAndConvertHistoricalSubdomainInclusions();
        _configuration.InternalSubdomainExclusions = WebsiteAuditCrawl.Settings.InternalSubdomainExclusions;
    }

    /// <summary>
    /// Merges the older InternalSubdomains string into InternalSubdomainInclusions. Empty
    /// inclusions take the older value as it is. Non-empty inclusions get it appended only when
    /// they do not already end with it, compared case-insensitively, so running this again adds
    /// nothing twice.
    /// </summary>
    [Obsolete]
    private void BuildAndConvertHistoricalSubdomainInclusions()
    {
        _configuration.InternalSubdomains = WebsiteAuditCrawl.Settings.InternalSubdomains;
        _configuration.InternalSubdomainInclusions = WebsiteAuditCrawl.Settings.InternalSubdomainInclusions;

        if (_configuration.InternalSubdomains.IsNotNullOrEmpty())
        {
            if (_configuration.InternalSubdomainInclusions.IsNullOrEmpty())
            {
                _configuration.InternalSubdomainInclusions = _configuration.InternalSubdomains;
            }
            else if (!_configuration.InternalSubdomainInclusions.EndsWith(_configuration.InternalSubdomains,
                         StringComparison.InvariantCultureIgnoreCase))
            {
                _configuration.InternalSubdomainInclusions
                    = _configuration.InternalSubdomainInclusions + _configuration.InternalSubdomains;
            }
        }
    }

    /// <summary>
    /// Fills the jar from the process database, so cookies stored by an earlier run of this crawl
    /// are sent again.
    /// </summary>
    private void InitCookieJar()
    {
        CookieInfoJar = new CookieInfoJar(_configuration);
        CookieInfoJar.Fill(ProcessDatabaseSession);
    }

    /// <summary>
    /// Started and Finished are both set to now, so an errored audit shows a zero duration. With no
    /// reason given, the reason says the license could not be validated. The new state is written
    /// to the main database at once.
    /// </summary>
    private void MarkAuditAsErrored(string? stoppedReason = null)
    {
        WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
        WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
        WebsiteAuditCrawl.StoppedReason = stoppedReason ?? "Could not validate license or connect to license server. ";
        WebsiteAuditCrawl.Started = DateTime.Now;
        WebsiteAuditCrawl.Finished = DateTime.Now;
        UpdateWebsiteAuditCrawlState();
        Logger.Error("Audit marked as errored and timestamps updated. Reason: {Reason}", WebsiteAuditCrawl.StoppedReason);
    }

    /// <summary>
    /// Sets the log's rate from the configuration. With the per-second limit on and a positive
    /// count, for example 5, the rate is 5. Otherwise it falls back to the concurrent thread count,
    /// for example 10. The new log's crawl and scheduled counts are copied onto the crawl and
    /// saved.
    /// </summary>
    private void CreateCrawledLog()
    {
        var maximumNumberUrlsPerSecond = _configuration.LimitUrlsPerSecond && _configuration.MaxUrlsPerSecondCount > 0 ? _configuration.MaxUrlsPerSecondCount : _configuration.MaxConcurrentThreadCount;
        var options = Crawler.CrawledLogFactoryOptions.Create(WebsiteAuditCrawl, DalrotixConfig.IsCloud);
        options.MaximumNumberUrlsPerSecond = maximumNumberUrlsPerSecond;
        CrawledLog = Crawler.CrawledLogFactory.Create(
            Logger,
            options,
            DalrotixConfig
        );
        WebsiteAuditCrawl.CrawledLog = CrawledLog;
        WebsiteAuditCrawl.NumberOfAuditedUrls = CrawledLog.CrawlCount;
        WebsiteAuditCrawl.NumberOfQueuedUrls = CrawledLog.Scheduled;

        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlLogIdCommand(WebsiteAuditCrawl));
    }

    /// <summary>
    /// Removes the Hubspot category from resource blocking unless the pre-audit detected Hubspot.
    /// With no blocking settings, nothing changes.
    /// </summary>
    private void BlockThirdPartyPlatforms()
    {
        if (!WebsiteAuditCrawl.PreAuditResults.IsHubspot && _configuration.ResourceBlocking is not null)
        {
            _configuration.ResourceBlocking.EnabledCategories &= ~ResourceBlockingCategory.Hubspot;
        }
    }

    /// <summary>
    /// Marks the crawl Running and keeps the original Started time when resuming. It announces the
    /// start through the webhooks, persists the state, then starts the report timer, whose first
    /// tick comes one interval later.
    /// </summary>
    internal override void OnStart()
    {
        Logger.Information(
            "Starting website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
            WebsiteAuditCrawl?.Url,
            WebsiteAuditCrawl?.Id);

        WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Running;
        WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;

        if (!WebsiteAuditCrawl.Started.HasValue)
        {
            WebsiteAuditCrawl.Started = DateTime.Now;
        }

        WebHookSender.AuditStarted(WebsiteAudit, WebsiteAuditCrawl);
        SlackWebhookService.AuditStarted(WebsiteAuditCrawl);

        InvokeUpdateStatusUpdate();
        UpdateWebsiteAuditCrawlState();
        _websiteAuditLogUpdater?.Start();

        Logger.Information("Website audit started successfully");
    }

    /// <summary>
    /// Sets the finish time and 100% completion, persists them, and then empties both cookie jars
    /// so no session state outlives the crawl.
    /// </summary>
    internal override void OnFinish()
    {
        Logger.Information(
            "Finishing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
            WebsiteAuditCrawl?.Url,
            WebsiteAuditCrawl?.Id);

        WebsiteAuditCrawl.Finished = DateTime.Now;
        WebsiteAuditCrawl.CompletionPercentage = 100;

        UpdateWebsiteAuditCrawlState();

        // Process finished - clear cookies
        CookieInfoJar?.Clear();
        CookieJar.Clear();

        Logger.Information("Website audit finished successfully");
    }

    /// <summary>
    /// Runs only in cloud mode and only once. A pause reason and a low-memory reason each send an
    /// error notice of their own before the status switch, so one call can send more than one error
    /// notice. Statuses not listed in the switch send nothing more.
    /// </summary>
    private void SendWebhooks()
    {
        // Only cloud services use webhooks
        if (!_webhooksSent && DalrotixConfig.IsCloud)
        {
            _webhooksSent = true;

            if (WebsiteAuditCrawl.PausedReason.IsNotNullOrEmpty())
            {
                WebHookSender.AuditError(WebsiteAudit, WebsiteAuditCrawl);
                SlackWebhookService.AuditError(WebsiteAuditCrawl);
            }

            if (WebsiteAuditCrawl.LowMemoryReason.IsNotNullOrEmpty())
            {
                WebHookSender.AuditError(WebsiteAudit, WebsiteAuditCrawl);
                SlackWebhookService.AuditError(WebsiteAuditCrawl);
            }

            switch (WebsiteAuditCrawl.Status)
            {
                case WebsiteAuditorStatus.Initializing:
                case WebsiteAuditorStatus.Starting:
                case WebsiteAuditorStatus.Running:
                case WebsiteAuditorStatus.ResumeRequested:
                case WebsiteAuditorStatus.Resuming:
                    // An in-progress status that carries an error or a stop reason is reported as
                    // an error, and the return skips the started notice.
                    if (WebsiteAuditCrawl.Error.IsNotNullOrEmpty() || WebsiteAuditCrawl.StoppedReason.IsNotNullOrEmpty())
                    {
                        WebHookSender.AuditError(WebsiteAudit, WebsiteAuditCrawl);
                        SlackWebhookService.AuditError(WebsiteAuditCrawl);
                        return;
                    }

                    WebHookSender.AuditStarted(WebsiteAudit, WebsiteAuditCrawl);
                    SlackWebhookService.AuditStarted(WebsiteAuditCrawl);
                    break;

                case WebsiteAuditorStatus.PauseRequested:
                case WebsiteAuditorStatus.Paused:
                    WebHookSender.AuditPaused(WebsiteAudit, WebsiteAuditCrawl);
                    SlackWebhookService.AuditPaused(WebsiteAuditCrawl);
                    break;

                case WebsiteAuditorStatus.Finished:
                    // A finished crawl with a stop reason sends an error notice first and then the
                    // finished notice as well.
                    if (WebsiteAuditCrawl.StoppedReason.IsNotNullOrEmpty())
                    {
                        WebHookSender.AuditError(WebsiteAudit, WebsiteAuditCrawl);
                        SlackWebhookService.AuditError(WebsiteAuditCrawl);
                    }

                    WebHookSender.AuditFinished(WebsiteAuditCrawl, ProcessDatabaseSession);
                    SlackWebhookService.AuditFinished(WebsiteAuditCrawl);
                    break;

                case WebsiteAuditorStatus.StopRequested:
                case WebsiteAuditorStatus.Stopped:
                    WebHookSender.AuditStopped(WebsiteAudit, WebsiteAuditCrawl);
                    SlackWebhookService.AuditStopped(WebsiteAuditCrawl);
                    break;

                case WebsiteAuditorStatus.CancelRequested:
                case WebsiteAuditorStatus.Cancelled:
                    WebHookSender.AuditCancelled(WebsiteAudit, WebsiteAuditCrawl);
                    SlackWebhookService.AuditCancelled(WebsiteAuditCrawl);
                    break;

                case WebsiteAuditorStatus.Interrupted:
                case WebsiteAuditorStatus.Errored:
                case WebsiteAuditorStatus.ConnectionInterrupted:
                    WebHookSender.AuditError(WebsiteAudit, WebsiteAuditCrawl);
                    SlackWebhookService.AuditError(WebsiteAuditCrawl);
                    break;
            }
        }
    }

    /// <summary>
    /// The error raised while completing the audit, if any.
    /// </summary>
    public Exception? CompletionError { get; private set; }

    /// <summary>
    /// Wraps up the crawl. It releases resources, refreshes the counts, sets the stop reason and
    /// sizes, records completion data, writes to both databases, and sends notifications. Any
    /// exception is stored in CompletionError and not rethrown. The finally block always returns
    /// pooled objects and flushes suppressed-event counts, even after the early returns.
    /// </summary>
    internal override void OnComplete()
    {
        try
        {
            Logger.Information(
                "Completing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Url,
                WebsiteAuditCrawl?.Id);

            // Resources are released first. This disposes the report timer, so no periodic update
            // can race the final writes below.
            this.CleanUpAndStopResources();

            if (WebsiteAudit == null)
            {
                Logger.Error(new Exception("WebsiteAudit is null in WebsiteAuditor OnComplete"),
                    "WebsiteAudit is null in WebsiteAuditor OnComplete for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl?.Id);
                return;
            }

            if (WebsiteAuditCrawl == null)
            {
                Logger.Error(new Exception("WebsiteAuditCrawl is null in WebsiteAuditor OnComplete"),
                    "WebsiteAuditCrawl is null in WebsiteAuditor OnComplete for audit {WebsiteAuditId}", WebsiteAudit.Id);
                return;
            }

            _pageScheduler?.Finished();
            CookieInfoJar?.Clear();

            // The crawled log is rebuilt only when a configuration exists. After a licensing
            // failure, the fallback branch uses the crawl's own log.
            if (_configuration != null)
            {
                this.CreateCrawledLog();
            }

            if (CrawledLog != null)
            {
                // Copies the scheduled count into the crawl's own log, so it matches the log used
                // for the counts just below.
                if (WebsiteAuditCrawl.CrawledLog != null)
                {           // We need this, in case we were scheduling initial audit page tasks
                    WebsiteAuditCrawl.CrawledLog.Scheduled = CrawledLog.Scheduled;
                }

                InvokeUpdateStatusUpdate();
                WebsiteAuditCrawl.NumberOfQueuedUrls = CrawledLog.Scheduled;
                WebsiteAuditCrawl.NumberOfAuditedUrls = CrawledLog.CrawlCount;
            }
            else if (WebsiteAuditCrawl.CrawledLog != null)
            {
                InvokeUpdateStatusUpdate();
                WebsiteAuditCrawl.NumberOfQueuedUrls = WebsiteAuditCrawl.CrawledLog.Scheduled;
                WebsiteAuditCrawl.NumberOfAuditedUrls = WebsiteAuditCrawl.CrawledLog.CrawlCount;
            }

            if (WebsiteAuditCrawl.Settings.IsFormsAuthentication)
            {
                WebsiteAuditCrawl.Settings.FormsAuthenticationLastUsed = DateTime.Now;
            }

            // Maps the final status to a fixed stop reason. Statuses not matched here keep
            // whatever reason they already had.
            if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.Paused or WebsiteAuditorStatus.PauseRequested)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Paused";
            }
            else if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.ConnectionInterrupted
                                                        or WebsiteAuditorStatus.Interrupted)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Interrupted";
            }
            else if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.StopRequested
                                                        or WebsiteAuditorStatus.Stopped)
            {
                WebsiteAuditCrawl.StoppedReason = "Audit Stopped";
            }

            // The short name is the host with its dots turned into underscores, followed by
            // today's date as yyyy_MM_dd in invariant culture. For example, host a.b becomes a_b
            // followed by the date.
            Uri baseUri = UriHelper.TryCreate(WebsiteAuditCrawl.Url);
            WebsiteAuditCrawl.ShortName = baseUri.Host.Replace(".", "_").Trim()
                                          + "_"
                                          + DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture);

            WebsiteAuditCrawl.DataSize = ProjectArchive.DirectorySize(WebsiteAuditCrawl.DataDirectoryPath);
            WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;

            // Carries the drive ids that the crawl stored back to the audit-level settings, so the
            // next crawl of this audit reuses the same files and folder.
            WebsiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId = WebsiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveHistoricalAuditDataFileId;
            WebsiteAudit.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId = WebsiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveHistoricalHintDataFileId;
            WebsiteAudit.Settings.GoogleSheetsSettings.GoogleDriveProjectFolderId = WebsiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveProjectFolderId;
            WebsiteAudit.NumberOfCrawls = MainDatabaseSession.Query(new GetWebsiteAuditCrawlsCountQuery(WebsiteAudit.Id));
            WebsiteAudit.DataSize = ProjectArchive.DirectorySize(WebsiteAudit.DataDirectoryPath);

            // Only a Finished crawl updates the audit's latest results, sends the email alert and
            // gets an archive date. Paused, stopped and errored crawls skip this.
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Finished)
            {
                this.WebsiteAuditFinished();
            }

            // Order matters. The license report goes first, then the main database, then the
            // process database copy, and notifications come last so they reflect the saved state.
            this.SendWebsiteAuditCrawlData();
            this.SaveWebsiteAuditAndCrawlToMainDatabase();
            this.SaveWebsiteAuditAndCrawlToAuditDatabase();
            this.SendWebhooks();

            _pageScheduler?.Clear();

            CrawledLog = null;
            _pageScheduler = null!;
            _robotsDotText = null!;
        }
        catch (Exception ex)
        {
            CompletionError = ex;
            Logger.Error(ex, "Error completing website audit for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl?.Id);
        }
        finally
        {
            WebsiteAuditCrawl?.ReturnPooledObjectsToPools();
            using (this._countsLock.EnterScope())
            {
                this._countsWritten = true;
                this.RepeatedEvents.LogSuppressedCounts();
            }
        }
    }

    /// <summary>
    /// Copies the crawl's results onto the audit's latest-run fields. Time taken is whole minutes,
    /// truncated: 95.7 minutes becomes 95. It becomes 0 when Started or Finished is missing.
    /// </summary>
    private void WebsiteAuditFinished()
    {
        WebsiteAudit.LastCrawled = DateTime.Now;
        WebsiteAudit.LatestWebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
        WebsiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
        WebsiteAudit.LatestCompletionPercentage = WebsiteAuditCrawl.CompletionPercentage;
        WebsiteAudit.LatestNumberOfAuditedUrls = WebsiteAuditCrawl.NumberOfAuditedUrls;
        WebsiteAudit.LatestNumberOfQueuedUrls = WebsiteAuditCrawl.NumberOfQueuedUrls;

        WebsiteAudit.LatestTimeTaken = (int?)((WebsiteAuditCrawl.Finished - WebsiteAuditCrawl.Started)?.TotalMinutes) ?? 0;

        this.SendUserEmailAlert(WebsiteAuditCrawl, WebsiteAudit);
        this.SetArchivingDateTime();
    }

    /// <summary>
    /// Resets the archive state. In cloud mode it sets the archive date to today plus a day count
    /// taken from the recurrence interval. For example, Weekly with a weekly setting of 30 gives
    /// today plus 30 days. Other intervals use the default count.
    /// </summary>
    private void SetArchivingDateTime()
    {
        WebsiteAuditCrawl.ArchiveState = AwsArchiveState.None;

        if (DalrotixConfig.IsCloud)
        {
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            var dateTimeOffSet = settings.ArchiveDaysDefault;
            switch (WebsiteAuditCrawl.ScheduledInterval.GetValueOrDefault())
            {
                case RecurrentAuditInterval.Fortnightly:
                    dateTimeOffSet = settings.ArchiveDaysIntervalFortnightly;
                    break;

                case RecurrentAuditInterval.Quarterly:
                    dateTimeOffSet = settings.ArchiveDaysIntervalQuarterly;
                    break;

                case RecurrentAuditInterval.Weekly:
                    dateTimeOffSet = settings.ArchiveDaysIntervalWeekly;
                    break;

                case RecurrentAuditInterval.Daily:
                    dateTimeOffSet = settings.ArchiveDaysIntervalDays;
                    break;

                case RecurrentAuditInterval.Monthly:
                    dateTimeOffSet = settings.ArchiveDaysIntervalMonthly;
                    break;
            }

            WebsiteAuditCrawl.AwsArchiveDateTime = DateTime.Today.AddDays(dateTimeOffSet);
        }
    }

    /// <summary>
    /// The final report includes hint statistics only when they cover at least one URL. Any failure
    /// is swallowed, so the report call can never stop completion.
    /// </summary>
    private void SendWebsiteAuditCrawlData()
    {
        try
        {
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            var request = new LicensedReportRequest
            {
                SubscriptionLicenseId = settings.SubscriptionLicenseId.GetValueOrDefault(),
                UserId = settings.UserId.GetValueOrDefault(),
                Status = WebsiteAuditCrawl.Status.ToString().SplitCamelCase(),
                Urls = WebsiteAuditCrawl.NumberOfAuditedUrls,
                ImportId = WebsiteAuditCrawl.ImportedId,
                WebsiteAuditLogId = WebsiteAuditCrawl.WebsiteAuditLogId,
            };

            if (WebsiteAuditCrawl.HintStatistics.TotalUrls > 0)
            {
                request.HintStatistics = WebsiteAuditCrawl.HintStatistics.Serialize();
            }

            _licenseClient.CanViewReport(request);
        }
        catch
        {
            // Silent fail
        }
    }

    /// <summary>
    /// Does nothing unless the finished email is on and an address is set. The request carries a
    /// project link relative to the app, built from the audit id. Send failures are logged and not
    /// rethrown.
    /// </summary>
    private void SendUserEmailAlert(
        WebsiteAuditCrawl websiteAuditCrawl,
        WebsiteAudit websiteAudit)
    {
        if (!websiteAuditCrawl.Settings.SendFinishedEmail
            || websiteAuditCrawl.Settings.AlertEmailAddress.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            var request = new AuditFinishedRequest
            {
                MachineName = settings.MachineName,
                MachineId = settings.MachineId,
                Email = websiteAuditCrawl.Settings.AlertEmailAddress,
                Url = websiteAuditCrawl.Url,
                UserId = settings.UserId,
                SubscriptionLicenseId = settings.SubscriptionLicenseId,
                ProjectUrl = $"/#/projects/project?websiteAuditId={websiteAuditCrawl.WebsiteAuditId}",
                ProjectName = websiteAudit.Name
            };

            StaticServiceProvider.Common.LicenseClient.SendAuditFinishedAlert(request);
        }
        catch (Exception ex)
        {
            Logger?.Error(
                ex,
                "Failed to send the audit finished alert to {Email}",
                websiteAuditCrawl.Settings.AlertEmailAddress);
        }
    }

    /// <summary>
    /// The audit is serialized and updated before the crawl. Each helper serializes right before
    /// its command, so the stored data matches memory.
    /// </summary>
    private void SaveWebsiteAuditAndCrawlToMainDatabase()
    {
        this.UpdateWebsiteAudit();
        this.UpdateWebsiteAuditCrawl();
    }

    /// <summary>
    /// Writes the audit and the crawl into the process database, then runs a passive SQLite WAL
    /// checkpoint. That copies logged changes into the main file without blocking other
    /// connections.
    /// </summary>
    private void SaveWebsiteAuditAndCrawlToAuditDatabase()
    {
        UpdateWebsiteAuditWithIdCommand.Serialize(WebsiteAudit);
        ProcessDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditWithIdCommand(WebsiteAudit));

        UpdateWebsiteAuditCrawlWithIdCommand.Serialize(WebsiteAuditCrawl);
        ProcessDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl));

        ProcessDatabaseSession.ExecutePassiveWalCheckPoint();
    }

    /// <summary>
    /// Reloads parsed resources and creates the shared process options. It then adds processes only
    /// for stages whose progress is not yet Complete, in a fixed order: scheduler init, website,
    /// sitemaps, URL list, analytics, search console, URL inspection, statistics, exports, sheets,
    /// and S3 exports. At the end it raises a status update.
    /// </summary>
    internal override void AddProcesses()
    {
        var shouldAddInitSchedulerProcess = false;

        // Parsed style sheets and scripts must be back on the crawl before any process starts
        // parsing.
        this.GetAndReinstateParseResources();

        var crawlContext = new Crawler.CrawlContext
        {
            CrawlConfiguration = _configuration
        };

        WebsiteAuditCrawl.NumberOfAuditedUrls = CrawledLog.CrawlCount;
        WebsiteAuditCrawl.NumberOfQueuedUrls = CrawledLog.Scheduled;

        this.UpdateWebsiteAuditCrawlState();

        // An audit logger tagged with crawl, thread and project context. Cloud runs also get
        // license and domain tags, and desktop runs get machine and user tags.
        var auditLogger = StaticServiceProvider.Common.AuditLogger
            .ForContext("WebsiteAuditCrawlId", WebsiteAuditCrawl.Id)
            .ForContext("Crawler", WebsiteAuditCrawl.Settings.CrawlerType.ToString())
            .ForContext("Threads", WebsiteAuditCrawl.Settings.MaximumNumberThreads)
            .ForContext("WebsiteAuditId", WebsiteAuditCrawl.WebsiteAuditId)
            .ForContext("ProjectUrl", WebsiteAudit.Url)
            .ForContext("ProjectName", WebsiteAudit.Name);

        if (WebsiteAuditCrawl.Settings.LimitUrlsPerSecond)
        {
            auditLogger = auditLogger.ForContext("UrlsPerSecond", WebsiteAuditCrawl.Settings.MaximumNumberUrlsPerSecond);
        }

        if (DalrotixConfig.IsCloud)
        {
            auditLogger = auditLogger.ForContext("CloudLicenseUuid", DalrotixConfig.CloudLicenseUuid)
                .ForContext("DomainName", DalrotixConfig.DomainName);
        }
        else
        {
            auditLogger = auditLogger.ForContext("MachineId", DalrotixConfig.MachineId)
                .ForContext("UserId", Settings.UserId);
        }

        auditLogger.Information("Initialising Audit: {Url}", WebsiteAuditCrawl.Url);

        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        var processOptions = new CrawlerProcessOptions
        {
            CrawlContext = crawlContext,
            Settings = settings,
            WebsiteAuditorConfiguration = _configuration,
            WebsiteAuditPageScheduler = _pageScheduler,
            SchedulerRobotsDotText = _robotsDotText,
            Logger = auditLogger,
            UriCache = _uriCache,
            HtmlLinkParser = _htmlLinkParser,
            SubdomainDecisionMaker = _subdomainDecisionMaker,
            RateLimitRecovery = this.CreateRateLimitRecoveryHost(
                crawlContext, settings, auditLogger),
        };

        // A resumed crawl that had already started building reports skips scheduling and marks
        // every source stage Complete. Later checks that test for Complete then leave all crawl
        // processes out.
        if (WebsiteAuditCrawl.WebsiteAuditProgress.BuildingReports == WebsiteAuditProgressState.NotStarted)
        {
            var schedulerUrlCount = CrawledLog.Scheduled;
            var reAuditFailedUrls = WebsiteAuditCrawl.ReAuditFailedUrls;
            var crawlHtmlCount = CrawledLog.HtmlPagesCrawled;
            // Example: 500 HTML pages crawled with a limit of 500 means the limit is reached, and
            // every source stage is marked Complete. With 0 pages crawled, this is never true,
            // whatever the limit.
            var maxPagesReached = crawlHtmlCount > 0 && crawlHtmlCount >= _configuration.MaxPagesToCrawl;

            if (maxPagesReached && !reAuditFailedUrls)
            {
                auditLogger.Warning("Initialising Audit: Max HTML Pages Reached {UrlLimit}", _configuration.MaxPagesToCrawl);
                WebsiteAuditCrawl.WebsiteAuditProgress.Crawl = WebsiteAuditProgressState.Complete;
                WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = WebsiteAuditProgressState.Complete;
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = WebsiteAuditProgressState.Complete;
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Complete;
                WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Complete;
                this.UpdateWebsiteAuditCrawlState();
            }
            else if (reAuditFailedUrls)
            {
                shouldAddInitSchedulerProcess = true;
                auditLogger.Warning("Initialising Audit: Rescheduling Failed URLs");
            }
            else
            {
                // The else-if chain logs only the first pending source, but any one pending source
                // is enough to add the scheduler init process.
                if (_configuration.CrawlWebsite && WebsiteAuditCrawl.WebsiteAuditProgress.Crawl != WebsiteAuditProgressState.Complete)
                {
                    auditLogger.Information("Initialising Audit: Scheduling Remaining Website Crawl URLs");
                    shouldAddInitSchedulerProcess = true;
                }
                else if (_configuration.CrawlSitemaps && WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps != WebsiteAuditProgressState.Complete)
                {
                    auditLogger.Information("Initialising Audit: Scheduling Remaining XML Sitemaps URLs");
                    shouldAddInitSchedulerProcess = true;
                }
                else if (_configuration.DoGoogleAnalyticsAudit && WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics != WebsiteAuditProgressState.Complete)
                {
                    auditLogger.Information("Initialising Audit: Scheduling Remaining Google Analytics URLs");
                    shouldAddInitSchedulerProcess = true;
                }
                else if (_configuration.DoGoogleSearchConsoleAudit && WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole != WebsiteAuditProgressState.Complete)
                {
                    auditLogger.Information("Initialising Audit: Scheduling Remaining Google Search Console URLs");
                    shouldAddInitSchedulerProcess = true;
                }
                else if (_configuration.CrawlUrlList && WebsiteAuditCrawl.WebsiteAuditProgress.UrlList != WebsiteAuditProgressState.Complete)
                {
                    auditLogger.Information("Initialising Audit: Scheduling Remaining URL List URLs");
                    shouldAddInitSchedulerProcess = true;
                }

                // Only a warning: zero or negative remaining URLs still add the scheduler init
                // process.
                if (shouldAddInitSchedulerProcess && schedulerUrlCount <= 0)
                {
                    auditLogger.Warning("Initialising Audit: Scheduling Negative or Zero Remaining URLs {Total}", schedulerUrlCount);
                }
            }

            if (shouldAddInitSchedulerProcess)
            {
                auditLogger.Warning("Initialising Audit: Adding InitSchedulerProcess");
                // Scheduling resumes from the smallest crawl depth recorded in the log's scheduler
                // stage, so shallower pages are not skipped.
                this.Processes.Add(new InitSchedulerProcess(processOptions, CrawledLog.SchedulerCrawlStage.GetMinCrawlDepth()));
            }
            else
            {
                auditLogger.Warning("Initialising Audit: No URLs to Reschedule");
            }
        }
        else
        {
            auditLogger.Warning("Initialising Audit: Processing Report Data");
            WebsiteAuditCrawl.WebsiteAuditProgress.Crawl = WebsiteAuditProgressState.Complete;
            WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = WebsiteAuditProgressState.Complete;
            WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = WebsiteAuditProgressState.Complete;
            WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Complete;
            WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Complete;
            this.UpdateWebsiteAuditCrawlState();
        }

        if (_configuration.CrawlWebsite && WebsiteAuditCrawl.WebsiteAuditProgress.Crawl != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding WebsiteAuditorCrawlProcess");
            this.Processes.Add(new WebsiteAuditorCrawlProcess(processOptions));
        }

        if (_configuration.CrawlSitemaps && WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding XmlSitemapCrawlProcess");
            this.Processes.Add(new XmlSitemapCrawlProcess(processOptions));
        }

        // The URL-list process also runs when the crawl settings ask for a URL list or pasted
        // URLs, even if the configuration's flag is off.
        if ((_configuration.CrawlUrlList || WebsiteAuditCrawl.Settings.CrawlUrlList || WebsiteAuditCrawl.Settings.CrawlPastedUrls) && WebsiteAuditCrawl.WebsiteAuditProgress.UrlList != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding UrlListCrawlProcess");
            this.Processes.Add(new UrlListCrawlProcess(processOptions));
        }

        // Analytics needs an account id above zero and a complete profile for one version. Version
        // 3 needs a ProfileId above zero. Version 4 needs account, data stream and property.
        // Missing either leaves the process out without a log line.
        if (_configuration.DoGoogleAnalyticsAudit
            && WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics != WebsiteAuditProgressState.Complete
            && _configuration.GoogleAnalyticsSettings is not null
            && _configuration.GoogleAnalyticsSettings.GoogleAccountId > 0)
        {
            var useV3 = !_configuration.GoogleAnalyticsSettings.IsVersion4
                        && _configuration.GoogleAnalyticsSettings.ProfileId > 0;

            var useV4 = _configuration.GoogleAnalyticsSettings.IsVersion4
                        && _configuration.GoogleAnalyticsSettings.GA4Account.IsNotNullOrEmpty()
                        && _configuration.GoogleAnalyticsSettings.GA4DataStreamId.IsNotNullOrEmpty()
                        && _configuration.GoogleAnalyticsSettings.GA4Property.IsNotNullOrEmpty();

            if (useV3 || useV4)
            {
                auditLogger.Information("Initialising Audit: Adding GoogleAnalyticsCrawlProcess");
                this.Processes.Add(new GoogleAnalyticsCrawlProcess(processOptions));
            }
        }

        if (_configuration.DoGoogleSearchConsoleAudit
            && WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole != WebsiteAuditProgressState.Complete
            && _configuration.GoogleSearchConsoleSettings is not null
            && _configuration.GoogleSearchConsoleSettings.GoogleAccountId > 0
            && _configuration.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty())
        {
            auditLogger.Information("Initialising Audit: Adding GoogleSearchConsoleCrawlProcess");
            this.Processes.Add(new GoogleSearchConsoleCrawlProcess(processOptions));
        }

        // URL inspection follows its own progress flag and needs the inspection setting on top of
        // the search console requirements.
        if (_configuration.DoGoogleSearchConsoleAudit
            && WebsiteAuditCrawl.WebsiteAuditProgress.UrlInspection != WebsiteAuditProgressState.Complete
            && _configuration.GoogleSearchConsoleSettings is not null
            && _configuration.GoogleSearchConsoleSettings.GoogleAccountId > 0
            && _configuration.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty()
            && _configuration.DoUrlInspection)
        {
            auditLogger.Information("Initialising Audit: Adding UrlInspectCrawlProcess");
            this.Processes.Add(new UrlInspectCrawlProcess(crawlContext, _configuration, _pageScheduler, Logger));
        }

        if (WebsiteAuditCrawl.WebsiteAuditProgress.BuildingReports != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding BuildAuditStatisticProcess");
            this.Processes.Add(CreateBuildAuditStatisticProcess(_configuration, _pageScheduler, Logger));
        }

        // Exports are skipped when turned off or for report-import-only crawls. Sheets auto-export
        // also needs a license other than Import, auto-export on, and an account id above zero.
        if (!WebsiteAuditCrawl.Settings.SkipExports
            && WebsiteAuditCrawl.AuditType != WebsiteAuditType.ReportImportOnly
            && WebsiteAuditCrawl.WebsiteAuditProgress.BuildingExports != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding BuildExportsProcess");
            this.Processes.Add(new BuildExportsProcess(_configuration, _pageScheduler, Logger));
        }

        if (!WebsiteAuditCrawl.Settings.SkipExports
            && License.Type != LicenseType.Import
            && WebsiteAuditCrawl.AuditType != WebsiteAuditType.ReportImportOnly
            && WebsiteAuditCrawl.Settings.GoogleSheetsSettings.AutoExport
            && WebsiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId > 0
            && WebsiteAuditCrawl.WebsiteAuditProgress.ExportingToSheets != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding AutoExportSheetsProcess");
            this.Processes.Add(new AutoExportSheetsProcess(_pageScheduler, Logger));
        }

        // The async eligibility check is blocked on synchronously, because this method is not
        // async.
        var hostEligible = IsEnabledForHostAsync(
                DalrotixConfig.IsCloud,
                DalrotixConfig.CloudLicenseS3AuditExports,
                settings.LicenseType,
                DalrotixConfig.CloudLicenseUuid).GetAwaiter().GetResult();

        if (hostEligible
            && WebsiteAudit.S3ExportEnabled
            && WebsiteAuditCrawl.AuditType != WebsiteAuditType.ReportImportOnly
            && WebsiteAuditCrawl.WebsiteAuditProgress.BuildingS3Exports != WebsiteAuditProgressState.Complete)
        {
            auditLogger.Information("Initialising Audit: Adding AutoS3ExportsProcess");
            this.Processes.Add(new AutoS3ExportsProcess(WebsiteAudit, hostEligible, Logger));
        }

        this.InvokeUpdateStatusUpdate();
    }

    /// <summary>
    /// Builds the subdomain decision maker first, because the URI cache options and the later
    /// subdomain robots lookup both use it. Then come the URI cache with fragments kept, the link
    /// parser, and the robots rules, which use the cache.
    /// </summary>
    private void InitConfigurations()
    {
        _subdomainDecisionMaker = new Crawler.DecisionMakers.SubdomainDecisionMaker(
            Logger,
            _configuration,
            RepeatedEventLog.For(_configuration));

        _uriCache = new UriCache(
            new UriCacheOptions
            {
                IncludeFragment = true,
                RootUri = UriHelper.ToRootUri(_configuration.Uri),
                DomainTld = _configuration.Tld,
                DomainUrl = _configuration.DomainUrl,
                RewriteStagingCanonicalUrls = _configuration.RewriteStagingCanonicalUrls,
                IsStagingSite = _configuration.IsStagingSite,

                UrlRewriter = new WebsiteAuditor.Links.UrlRewriter(_configuration),
                SubdomainDecisionMaker = _subdomainDecisionMaker,
                RepeatedEvents = RepeatedEventLog.For(_configuration),
            },
            Logger);

        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        var parserOptions = new Links.HtmlLinkParserOptions(_uriCache)
        {
            IncludePageResourceLinks = _configuration.ResourceAnalysis,
        };
        // Non-descriptive anchor text comes from the machine settings, not the crawl
        // configuration.
        parserOptions.AddDescriptiveAnchorText(settings.NonDescriptiveAnchorText, settings.CustomNonDescriptiveText);
        parserOptions.Logger = Logger;
        parserOptions.RepeatedEvents = RepeatedEventLog.For(_configuration);
        parserOptions.HtmlLinkLocationSettings = new Links.HtmlLinkLocationSettings(_configuration);
        // Link locations and external links are parsed only when the SEO audit is on with the
        // matching flag. Subdomain links are parsed unless subdomains are excluded.
        parserOptions.IncludeLinkLocation = _configuration is { DoSeoAudit: true, LinkAnalysis: true };
        parserOptions.IncludeExternalLinks = _configuration is { DoSeoAudit: true, ExternalUrls: true };
        parserOptions.IncludeSubdomainLinks
            = _configuration.SubdomainConfiguration is not SubdomainConfiguration.Exclude;
        parserOptions.MaxLinksToProcess = _configuration.MaxLinksToProcess;

        parserOptions.ExcludedLinkCombinedSelector
            = Links.HtmlLinkParserOptions.BuildExcludedLinkSelector(_configuration.ExcludedLinkDomCssSelectors, Logger);

        _htmlLinkParser = new Links.HtmlLinkParser(parserOptions);

        _robotsDotText = this.GetRobotsDotText();
    }

    /// <summary>
    /// A virtual robots text from the configuration wins and is marked virtual, so no finder is
    /// created. Otherwise the finder gets the live file. A null result is replaced with empty
    /// rules, so the scheduler always has a rules object.
    /// </summary>
    private SchedulerRobotsDotText GetRobotsDotText()
    {
        var uri = UriHelper.TryCreate(WebsiteAuditCrawl.Url);
        IRobotsDotText robotsDotText;
        RobotsDotTextFinder? robotsDotTextFinder = null;

        if (_configuration.VirtualRobotsTxt.IsNotNullOrEmpty())
        {
            robotsDotText = new RobotsDotText(uri, _configuration.VirtualRobotsTxt) { IsVirtual = true };
        }
        else
        {
            robotsDotTextFinder = new RobotsDotTextFinder();
            robotsDotText = robotsDotTextFinder.Find(uri, _configuration);
        }

        if (robotsDotText == null)
        {
            robotsDotText = new RobotsDotText(uri, string.Empty);
        }

        var schedulerRobotsDotText = new SchedulerRobotsDotText(
            Logger,
            new SchedulerRobotsDotTextOptions
            {
                RootUri = uri,
                UriCache = _uriCache,
                RobotsDotText = robotsDotText,
                WebsiteAuditorConfiguration = _configuration,
                RepeatedEvents = RepeatedEventLog.For(_configuration)
            });

        this.AddSubdomainRobotsTxtContent(robotsDotTextFinder, schedulerRobotsDotText);

        return schedulerRobotsDotText!;
    }

    /// <summary>
    /// Only when subdomains are treated as internal and some are included does it fetch robots
    /// rules for each included subdomain host not already registered. A finder is created when the
    /// caller had none. A failed host is logged and the loop continues.
    /// </summary>
    private void AddSubdomainRobotsTxtContent(RobotsDotTextFinder? robotsDotTextFinder, SchedulerRobotsDotText schedulerRobots)
    {
        robotsDotTextFinder ??= new RobotsDotTextFinder();

        if (_configuration.SubdomainConfiguration is SubdomainConfiguration.TreatAsInternal
            && _subdomainDecisionMaker.HasIncludedSubdomains)
        {
            foreach (var uri in _subdomainDecisionMaker.SubdomainUrisToInclude)
            {
                if (uri is not null)
                {
                    try
                    {
                        // The per-host check avoids fetching the same host twice when several
                        // included URIs share it.
                        if (schedulerRobots.SubdomainRobots.ContainsKey(uri.Host))
                        {
                            continue;
                        }

                        var robotsDotText = robotsDotTextFinder.Find(uri, _configuration);

                        if (robotsDotText != null)
                        {
                            schedulerRobots.SubdomainRobots.TryAdd(uri.Host, robotsDotText);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Website Audit: Error adding internal subdomain {SubdomainUrl}", uri.AbsoluteUri);
                    }
                }
            }
        }
    }

    private void GetAndReinstateParseResources()
    {
        ReinstateParseResources(ProcessDatabaseSession, WebsiteAuditCrawl);
    }

    /// <summary>
    /// Replaces the crawl's parsed style sheet and script dictionaries with empty ones. For each
    /// kind, it loads the stored rows with the queries' fixed arguments, sets the serializer ranges
    /// from them, reads the code-coverage members of that kind, and restores both into the
    /// dictionaries.
    /// </summary>
    internal static void ReinstateParseResources(IDatabaseSession session, WebsiteAuditCrawl crawl)
    {
        // Reinstate parsed resources
        crawl.ParsedStyleSheets = new ConcurrentDictionary<long, Core.Frontend.ParsedStyleSheet>();
        var knownStyleSheets = session.Query(new FetchParsedStyleSheetsQuery(0, 20000000));
        ParsedStyleSheetSerializer.InitRanges(knownStyleSheets);
        var styleSheetMembers = session.Query(
            (connection, transaction) =>
                CodeCoverageMembers.ReadAll(
                    connection, transaction, CodeCoverageMemberKind.ParsedStyleSheet));
        Chrome.CodeCoverageEntities.Restore(crawl.ParsedStyleSheets, knownStyleSheets, styleSheetMembers);

        crawl.ParsedScripts = new ConcurrentDictionary<long, Core.Frontend.ParsedScript>();
        var knownScripts = session.Query(new FetchParsedScriptsQuery(0, 20000000));
        ParsedScriptSerializer.InitRanges(knownScripts);
        var scriptMembers = session.Query(
            (connection, transaction) =>
                CodeCoverageMembers.ReadAll(
                    connection, transaction, CodeCoverageMemberKind.ParsedScript));
        Chrome.CodeCoverageEntities.Restore(crawl.ParsedScripts, knownScripts, scriptMembers);
    }

    internal override void UpdateJobState(
        WebsiteAuditorProcessStatistics? websiteAuditorProcessStatistics)
    {
    }

    /// <summary>
    /// Copies queued and audited counts from the statistics, or 0 when they are missing. Completion
    /// follows the statistics until it reaches 100. After that the value is kept while reports are
    /// built, and the state is persisted on every call.
    /// </summary>
    internal override void UpdateJobProgress(WebsiteAuditorProcessStatistics? websiteAuditorProcessStatistics)
    {
        WebsiteAuditCrawl.NumberOfQueuedUrls = websiteAuditorProcessStatistics?.CrawledLog?.Scheduled ?? 0;
        WebsiteAuditCrawl.NumberOfAuditedUrls = websiteAuditorProcessStatistics?.CrawledLog?.CrawlCount ?? 0;

        if (WebsiteAuditCrawl.CompletionPercentage < 100)           // If this has been marked as 100%, we’re now building reports, so keep the value anyway...
        {
            WebsiteAuditCrawl.CompletionPercentage = websiteAuditorProcessStatistics?.Completion ?? 0;
        }

        if (WebsiteAuditCrawl.Settings.IsFormsAuthentication)
        {
            WebsiteAuditCrawl.Settings.FormsAuthenticationLastUsed = DateTime.Now;
        }

        this.UpdateWebsiteAuditCrawlState();
    }

    /// <summary>
    /// Resolves the report builder from the static service collection at creation time, so tests or
    /// callers can build the statistics process without a processor.
    /// </summary>
    internal static BuildAuditStatisticProcess CreateBuildAuditStatisticProcess(
        IWebsiteAuditorConfiguration configuration,
        IWebsiteAuditPageScheduler pageScheduler,
        ILogger logger)
    {
        return new BuildAuditStatisticProcess(
            configuration,
            pageScheduler,
            logger,
            StaticServiceProvider.ServiceCollection.GetService<Api.Reports.IReportJsonBuilder>());
    }

    /// <summary>
    /// Builds and wires the HTTP 429 recovery services for this audit.
    /// </summary>
    private Crawler.RateLimiting.Integration.RateLimitRecoveryHost? CreateRateLimitRecoveryHost(
        Crawler.CrawlContext crawlContext,
        Dalrotix.Configuration.Settings settings,
        ILogger auditLogger)
    {
        try
        {
            // Disposes any earlier host first, so calling AddProcesses again does not leave an old
            // host subscribed to events.
            _rateLimitRecovery?.Dispose();

            var host = Crawler.RateLimiting.Integration.RateLimitRecoveryHost.Create(
                settings,
                _configuration,
                ProcessDatabaseSession,
                crawlContext,
                auditLogger,
                WebsiteAuditCrawl.Id,
                previousStatusWasPaused: _initialStatus == WebsiteAuditorStatus.Paused);

            // Both transitions and terminal-action requests send their snapshot through the same
            // publish path.
            host.TransitionPublished += transition => this.PublishRateLimitRecovery(transition.Snapshot);
            host.TerminalActionRequested += request => this.PublishRateLimitRecovery(request.Snapshot);

            _rateLimitRecovery = host;
            return host;
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Could not create the rate-limit recovery host; the audit runs without HTTP 429 recovery (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Id);
            return null;
        }
    }

    /// <summary>
    /// Errors are logged and not rethrown, so the lifecycle call that follows still runs if
    /// notifying fails.
    /// </summary>
    private void NotifyRateLimitRecovery(Crawler.RateLimiting.RateLimitLifecycleAction action)
    {
        try
        {
            _rateLimitRecovery?.NotifyLifecycleAction(action);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error notifying rate-limit recovery of {LifecycleAction}", action);
        }
    }

    /// <summary>
    /// Clears the field after disposing, so a repeated cleanup and the host creation path both see
    /// null.
    /// </summary>
    private void DisposeRateLimitRecovery()
    {
        try
        {
            _rateLimitRecovery?.Dispose();
            _rateLimitRecovery = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error disposing the rate-limit recovery host");
        }
    }

    /// <inheritdoc />
    public override void Finish()
    {
        // The recovery host hears about the finish before the base finishes the processor.
        this.NotifyRateLimitRecovery(Crawler.RateLimiting.RateLimitLifecycleAction.Finish);
        base.Finish();
    }

    /// <inheritdoc />
    public override void Pause()
    {
        // Steps run under the shared teardown lock: mark the pause, notify recovery, save the
        // queue, and tear down only if the save succeeded. The stages are cancelled afterwards
        // even when earlier steps failed. A failed save leaves resources alive, so a later path
        // can clean up.
        Logger.Information(
            "Pausing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
            WebsiteAuditCrawl?.Url,
            WebsiteAuditCrawl?.Id);

        // Serialize against a concurrent teardown so two paths never dispose the same session.
        using (PauseTeardownLock.EnterScope())
        {
            bool releaseCleanupLock = false;

            try
            {
                this.MarkPauseRequested();
                this.NotifyRateLimitRecovery(Crawler.RateLimiting.RateLimitLifecycleAction.Pause);

                // Save the queue first; clean up only if the save succeeded.
                if (this.TrySaveQueueForPause())
                {
                    this.StopDisposeAndCleanUp();
                    releaseCleanupLock = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    "Error pausing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                    WebsiteAuditCrawl?.Url,
                    WebsiteAuditCrawl?.Id);
            }

            // Cancel the stages inside the teardown lock so the audit stops crawling before this returns.
            try
            {
                base.Pause();

                // The flag only decides whether success is logged. It does not affect whether
                // base.Pause runs.
                if (releaseCleanupLock)
                {
                    Logger.Information("Website audit paused successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    "Error cancelling the stages of website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                    WebsiteAuditCrawl?.Url,
                    WebsiteAuditCrawl?.Id);
            }
        }
    }

    /// <summary>
    /// Flushes the crawl queue for a pause. Returns false, after logging, if the flush fails.
    /// </summary>
    private bool TrySaveQueueForPause()
    {
        try
        {
            // Finishing the scheduler writes out its pending queue, which the pause needs before
            // resources are disposed.
            this.FinishPageScheduler();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error saving the crawl queue while pausing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Url,
                WebsiteAuditCrawl?.Id);
            return false;
        }
    }

    /// <inheritdoc />
    public override void Stop()
    {
        // Notifies recovery, saves the queue, tears down, and then stops the base. If any step
        // throws, the remaining steps are skipped and the error is logged, not rethrown.
        Logger.Information(
            "Stopping website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
            WebsiteAuditCrawl?.Url,
            WebsiteAuditCrawl?.Id);

        try
        {
            this.NotifyRateLimitRecovery(Crawler.RateLimiting.RateLimitLifecycleAction.Finish);
            this.FinishPageScheduler();
            this.StopDisposeAndCleanUp();
            base.Stop();

            Logger.Information("Website audit stopped successfully");
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error stopping website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Url,
                WebsiteAuditCrawl?.Id);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The same order as Stop without the recovery notice: save the queue, tear down, then
        // dispose the base. Because the teardown is guarded, running it after Stop or Cancel only
        // skips the body.
        try
        {
            this.FinishPageScheduler();
            this.StopDisposeAndCleanUp();
            base.Dispose();

            Logger.Information("Website audit disposed successfully");
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error disposing website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Url,
                WebsiteAuditCrawl?.Id);
        }
    }

    /// <inheritdoc />
    public override void Cancel()
    {
        Logger.Information(
                            "Cancelling website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                            WebsiteAuditCrawl?.Url,
                            WebsiteAuditCrawl?.Id);

        try
        {
            // Cancel is reported to the recovery host as its own action, unlike Stop, which
            // reports Finish.
            this.NotifyRateLimitRecovery(Crawler.RateLimiting.RateLimitLifecycleAction.Cancel);
            this.FinishPageScheduler();
            this.StopDisposeAndCleanUp();
            base.Cancel();

            Logger.Information("Website audit cancelled successfully");
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                "Error cancelling website audit for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                WebsiteAuditCrawl?.Url,
                WebsiteAuditCrawl?.Id);
        }
    }

    private void FinishPageScheduler()
    {
        _pageScheduler?.Finished();
    }

    /// <summary>
    /// Double-checked guard. The first check skips both logging and locking once done, and the
    /// check inside the lock stops a second thread that was waiting. Timers stop first, a final
    /// status update is raised, and then resources, the recovery host, the scheduler and caches,
    /// and the cached database session are released.
    /// </summary>
    private void StopDisposeAndCleanUp()
    {
        if (_cleanedUp)
        {
            return;
        }

        Logger.Information(
            "Starting cleanup process for {Url} (Audit ID: {WebsiteAuditCrawlId})",
            WebsiteAuditCrawl?.Url,
            WebsiteAuditCrawl?.Id);

        using (_cleanedUpLock.EnterScope())
        {
            try
            {
                if (_cleanedUp)
                {
                    return;
                }

                this.StopAndDisposeProcessTimers();

                InvokeUpdateStatusUpdate();

                this.CleanUpAndStopResources();
                this.DisposeRateLimitRecovery();
                this.DisposeSchedulerAndCaches();

                // The process database session is released from the shared session cache by path,
                // only when the crawl has a database path.
                if (WebsiteAuditCrawl?.DatabasePath != null)
                {
                    ProcessDatabaseSessionCache.Release(WebsiteAuditCrawl.DatabasePath, Logger);
                }

                Logger.Information(
                    "Cleanup process completed successfully for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                    WebsiteAuditCrawl?.Url,
                    WebsiteAuditCrawl?.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    "Error during cleanup process for {Url} (Audit ID: {WebsiteAuditCrawlId})",
                    WebsiteAuditCrawl?.Url,
                    WebsiteAuditCrawl?.Id);
            }
            finally
            {
                _cleanedUp = true;
                WebsiteAuditCrawl?.ReturnPooledObjectsToPools();
            }
        }
    }

    /// <summary>
    /// Writes only the crawl's status fields to the main database. It is used for frequent updates,
    /// while UpdateWebsiteAuditCrawl writes the whole serialized crawl.
    /// </summary>
    private void UpdateWebsiteAuditCrawlState()
    {
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(WebsiteAuditCrawl));
    }

    private void UpdateWebsiteAudit()
    {
        WebsiteAudit.Serialize();
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(WebsiteAudit));
    }

    private void UpdateWebsiteAuditCrawl()
    {
        WebsiteAuditCrawl.Serialize();
        MainDatabaseSession.ExecuteCommand(
            new UpdateWebsiteAuditCrawlCommand(
                WebsiteAuditCrawl,
                false,
                false));
    }
}
