/*
 * Turns a finished crawl's audit database into report data. It builds indexes, link, duplicate and
 * social statistics, hints, lost-and-found comparisons, crawl-map visualisations, domain and SSL
 * information, and chart, history and template data, then regenerates report JSON. Process checks
 * the crawl, then runs every step in a fixed order on a background task and blocks until that task
 * ends. Each step goes through DoCommand, which skips disabled steps and steps already recorded in
 * the crawl's progress. DoCommand records each stage and persists progress through
 * UpdateWebsiteCrawl, so a cancelled or interrupted run can resume. A cancellation check follows
 * every step, and write-ahead-log checkpoints bracket the whole run.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Api;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Google.GoogleAnalytics.Commands;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using Dalrotix.Core.Hints;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Core.Logging;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.LostAndFound.Commands;
using Dalrotix.Core.Mappers;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Security;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Wappalyzer.Commands;
using Dalrotix.Core.WebsiteAuditor.Amp.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Cookies.Command;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Commands;
using Dalrotix.Core.WebsiteAuditor.Frontend.Commands;
using Dalrotix.Core.WebsiteAuditor.GapAnalysis.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability.Commands;
using Dalrotix.Core.WebsiteAuditor.International.Commands;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.Core.WebsiteAuditor.Links.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Resources.Commands;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;
using Dalrotix.Core.WebsiteAuditor.Social;
using Dalrotix.Core.WebsiteAuditor.Statistics;
using Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;
using Dalrotix.Core.WebsiteAuditor.Updates;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;
using Dalrotix.Core.WebsiteAuditor.Website;
using Dalrotix.Core.WebsiteAuditor.Website.Commands;
using Dalrotix.Core.WebsiteAuditor.Website.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Uris;
using ForceDirectedGraphGenerator = Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected.ForceDirectedGraphGenerator;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    /// <summary>
    /// Report-stage inline process. All of its state lives in the fields below and in the
    /// WebsiteAuditCrawl passed to Process, whose WebsiteAuditProgress carries the completed stage
    /// names between runs.
    /// </summary>
    public class BuildAuditStatisticProcess : InlineProcess
    {
        /// <summary>
        /// Passed to the base constructor, written into the crawled log when Process starts, and
        /// logged as the first event of the background run.
        /// </summary>
        public const string ProcessDescription = "Processing Audit Data";
        /// <summary>
        /// Threshold on the internal URL count. ShouldSkipLargeSiteChecks uses a strict
        /// greater-than, so 50,000 internal URLs keeps the checks and 50,001 skips them, which
        /// disables near-duplicate content analysis.
        /// </summary>
        public const int LargeSiteUrlCount = 50000;

        private readonly IWebsiteAuditorConfiguration _configuration;
        private readonly IWebsiteAuditPageScheduler _pageScheduler;
        private readonly IReportJsonBuilder _reportJsonBuilder;
        /// <summary>
        /// Only assigned inside the background task, so GetProgressState and GetCrawledLog return
        /// null until that task has started.
        /// </summary>
        private CrawledLog _crawledLog;
        /// <summary>
        /// Assigned at the top of Process and read by DoCommand, UpdateWebsiteCrawl,
        /// SendProcessUpdateMessage and Analyzer_Message, so none of them may be called before
        /// Process has set it.
        /// </summary>
        private WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Sentinel stage recorded from the chart-data callback once saved queries have been
        /// deleted; ShouldDeleteSavedQueries tests for it.
        /// </summary>
        internal const string ChartDataClearedStage = "build-chart-data:cleared";
        /// <summary>
        /// Stage name of the chart-data step and the only entry in ResumableStages, so it is the
        /// one stage left unmarked when cancelled.
        /// </summary>
        internal const string ChartDataStage = "build-chart-data";

        // Stages that are not marked complete when the audit is cancelled, so they run again on resume.
        internal static readonly IReadOnlySet<string> ResumableStages = new HashSet<string>(StringComparer.Ordinal)
        {
            ChartDataStage
        };

        /// <summary>
        /// pageScheduler may be null, because Process clears it with a null-conditional call.
        /// reportJsonBuilder may also be null, in which case report JSON generation is skipped.
        /// </summary>
        public BuildAuditStatisticProcess(IWebsiteAuditorConfiguration configuration, IWebsiteAuditPageScheduler pageScheduler, ILogger logger, IReportJsonBuilder reportJsonBuilder) : base(ProcessDescription, logger)
        {
            _configuration = configuration;
            _pageScheduler = pageScheduler;
            _reportJsonBuilder = reportJsonBuilder;
            // Marks this process as a report process rather than a crawl process.
            ProcessType = ProcessType.Report;
        }

        /// <summary>
        /// Exposes the injected builder to code in the same assembly; it is the same instance used
        /// at the end of Process.
        /// </summary>
        internal IReportJsonBuilder ReportJsonBuilder => _reportJsonBuilder;

        /// <summary>
        /// Has no effect. Stopping this process goes through Cancel instead.
        /// </summary>
        public override void Interrupt()
        {

        }

        /// <summary>
        /// Runs synchronously. It returns only after the background pipeline has finished or
        /// returned early, and after the final checkpoint and Dapper cache purge.
        /// </summary>
        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            // The crawled log text and count are set on the argument before validation, so they
            // change even when the crawl turns out to be null or not running.
            crawledLog.Log = ProcessDescription;
            crawledLog.SyncCrawlCount();

            // Clears the page scheduler, when one was injected, before any processing starts.
            _pageScheduler?.Clear();

            // The field was assigned just above, so this tests the argument. A null crawl logs an
            // error and returns before any checkpoint or progress change.
            if (_websiteAuditCrawl == null)
            {
                crawledLog.Log = "Error Processing Audit Data";
                Logger.Error("Build Audit Statistics - Not processing as _websiteAuditCrawl is null");
                return;
            }

            // Only a crawl whose status is Running is processed. Any other status returns without
            // touching progress, the write-ahead log or the background task.
            if (_websiteAuditCrawl.Status != WebsiteAuditorStatus.Running)
            {
                Logger.Information("WebsiteAuditCrawl.Status was not Running: {Status}", _websiteAuditCrawl.Status);
                return;
            }

            // Called again after the background task ends, so these checkpoints bracket the whole
            // run.
            ExecuteTruncateWalCheckPoints();


            // Marks report building as Running and persists it before the background work begins,
            // so observers see the state change immediately.
            _websiteAuditCrawl.WebsiteAuditProgress.BuildingReports = WebsiteAuditProgressState.Running;
            UpdateWebsiteCrawl(false);

            var sw = Stopwatch.StartNew();

            // The task is started and waited on with CancellationToken.None, so it always runs and
            // Process always blocks until it ends. Cancellation is honoured only by the token
            // checks inside. The catch at the bottom keeps step failures from surfacing through
            // Wait.
            Task.Run(() =>
            {
                try
                {
                    LogEvent(_websiteAuditCrawl, ProcessDescription);
                    Logger.Information(
                        "Starting post-audit processing — initial memory: {MemoryMB:N0} MB, ParsedStyleSheets: {StyleSheetCount}, ParsedScripts: {ScriptCount}",
                        GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                        _websiteAuditCrawl.ParsedStyleSheets?.Count ?? 0,
                        _websiteAuditCrawl.ParsedScripts?.Count ?? 0);
                    // Counts the start of the run as one progress increment. Each DoCommand that
                    // reaches its finally block adds another.
                    IncrementAndUpdateProgressCounter();
                    // From here on, GetCrawledLog and GetProgressState return the log passed to
                    // Process.
                    _crawledLog = crawledLog;
                    _websiteAuditCrawl.WebsiteAuditProgress.BuildingReports = WebsiteAuditProgressState.Running;
                    UpdateWebsiteCrawl(false);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // These flags decide which steps run. International analysis requires
                    // compressed link analysis, while internal link counts require it to be off.
                    // With DoCompressedLinkAnalysis true, hreflang validation can run but internal
                    // link counts never do. With it false, the reverse holds.
                    var isFrontendAudit = _configuration.DoFrontEndAudit;
                    var reauditingFailedUrls = false;
                    var processInternationalAnalysis = _configuration.InternationalAnalysis && _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;
                    var processInternal = _configuration.LinkAnalysis && !_websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;
                    var processOutgoing = _configuration.DoSeoAudit && _configuration.LinkAnalysis;
                    var processVisibleLinks = _configuration.DoSeoAudit && _configuration.ExternalUrls;

                    // Only computed when not already set, so once true it stays true. It counts
                    // internal UrlResource rows against LargeSiteUrlCount before any step runs.
                    if (!_websiteAuditCrawl.Settings.SkipLargeSiteChecks)
                        _websiteAuditCrawl.Settings.SkipLargeSiteChecks = ShouldSkipLargeSiteChecks(ProcessDatabaseSession);

                    // Create Indexes
                    DoCommand("create-indexes", "Indexing Audit Database", () => ProcessDatabaseSession.ExecuteCommand(new CreateAuditorIndexesCommand(_websiteAuditCrawl, analyze: true, SendProcessUpdateMessage, CancellationToken)), ignoreStageCheck: true);
                    // DoCommand also returns early on cancellation, but only after logging a
                    // Starting line. This check stops the chain before the next step logs at all.
                    // Create-indexes passes ignoreStageCheck, so it reruns on every resume even if
                    // recorded complete.
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Html Templates
                    DoCommand("html-templates", "Analysing HTML Templates", () => ProcessDatabaseSession.ExecuteCommand(new HtmlTemplateAggregateCommand(websiteAuditCrawl, SendProcessUpdateMessage, CancellationToken)), _websiteAuditCrawl.Settings.DoHtmlTemplateAnalysis);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Check HREFLANG
                    ProcessDatabaseSession.Query(new WasHreflangFoundQuery(_websiteAuditCrawl.Id));

                    // Runs only when processInternationalAnalysis holds. The hreflang query just
                    // above runs unconditionally and its result is not kept.
                    DoCommand("hreflangs", "Validating URL Hreflangs", () => ProcessDatabaseSession.ExecuteCommand(new UpdateUrlHreflangInformationCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), processInternationalAnalysis);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Stays null unless crawl-time finalization runs and reaches the read inside
                    // its using block. Hint generation receives it either way.
                    CrawlStatistics crawlStatistics = null;

                    // Crawl-time statistics replace the separate resource and duplicate-content
                    // steps. This branch runs one finalization stage where the else branch runs
                    // two stages.
                    if (_websiteAuditCrawl.Settings.UseCrawlTimeStatistics)
                    {
                        DoCommand("finalize-crawl-time-statistics", "Finalizing Crawl-Time Statistics",
                            () =>
                            {
                                ICrawlTimeStatistics crawlTimeStatistics;

                                // Use SQLite cache persisted in cache/ directory
                                if (_websiteAuditCrawl.CacheType.IsDatabaseBacked())
                                {
                                    // The sidecar is expected at <data
                                    // directory>/cache/crawltime_stats.db.
                                    var cacheDir = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "cache");
                                    var sidecarPath = Path.Combine(cacheDir, "crawltime_stats.db");

                                    // A missing sidecar only returns from the lambda. DoCommand
                                    // sees no exception and still records the stage as complete,
                                    // so a resume will not retry it, and crawlStatistics stays
                                    // null.
                                    if (!File.Exists(sidecarPath))
                                    {
                                        Logger.Warning(
                                            "Crawl-time stats sidecar not found at {SidecarPath} — finalization will be skipped",
                                            sidecarPath);
                                        return;
                                    }

                                    crawlTimeStatistics = new CrawlTimeStatisticsSqliteCache(Logger, sidecarPath);
                                }
                                else
                                {
                                    // Use in-memory cache with SQLite persistence
                                    var persistence = new SqliteCrawlTimeStatisticsPersistence(Logger, ProcessDatabaseSession, _websiteAuditCrawl.Id);
                                    // Without a database-backed cache, state is kept in memory and
                                    // persisted through the process database for this crawl Id.
                                    crawlTimeStatistics = new InMemoryCrawlTimeStatistics(Logger, persistence);
                                }

                                // State is loaded by blocking on the async call before the
                                // finalize command uses the statistics object.
                                crawlTimeStatistics.LoadStateAsync(CancellationToken).GetAwaiter().GetResult();

                                // The statistics object is disposed only after the command has run
                                // and its CrawlStatistics has been read into the outer variable.
                                using (crawlTimeStatistics)
                                {
                                    var command = new FinalizeCrawlTimeStatisticsCommand(
                                        crawlTimeStatistics,
                                        Logger,
                                        processInternationalAnalysis,
                                        SendProcessUpdateMessage,
                                        CancellationToken);

                                    ProcessDatabaseSession.ExecuteCommand(command);
                                    crawlStatistics = crawlTimeStatistics.CrawlStatistics;
                                }
                            }, _configuration.ResourceAnalysis || _configuration.DoDuplicateContent);
                    }
                    else
                    {
                        // Used only when crawl-time statistics are off. Resource statistics and
                        // duplicate content are then separate stages, each with its own
                        // configuration switch.
                        DoCommand("resources", "Updating Page Resource Statistics", () => ProcessDatabaseSession.ExecuteCommand(new UpdateResourceInformationCommand(isFrontendAudit, SendProcessUpdateMessage, CancellationToken)), _configuration.ResourceAnalysis);
                        if (CancellationToken.IsCancellationRequested) { return; }
                        DoCommand("duplicate-content", "Analyzing Duplicate Content", () => ProcessDatabaseSession.ExecuteCommand(new UpdateDuplicateContentCommand2(_websiteAuditCrawl, SendProcessUpdateMessage, CancellationToken)), _configuration.DoDuplicateContent);
                    }
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // The enabling test is delegated to UpdateSocialDuplicatesCommand.IsEnabled
                    // with the same settings the command runs with.
                    DoCommand("social-duplicates", "Analyzing Duplicate Social Tags", () => UpdateSocialDuplicatesCommand.RunFor(_websiteAuditCrawl.Settings, ProcessDatabaseSession, processInternationalAnalysis, SendProcessUpdateMessage, CancellationToken), UpdateSocialDuplicatesCommand.IsEnabled(_websiteAuditCrawl.Settings));
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Builds an HTTP fetcher and a request policy tied to that fetcher's Scope.
                    // Runs only when both the SEO audit and social analysis are enabled in the
                    // crawl settings.
                    DoCommand("social-images", "Requesting Social Images", () =>
                    {
                        var fetcher = new HttpSocialImageFetcher(_configuration, Logger);
                        var policy = SocialImageRequestPolicy.For(_configuration, fetcher.Scope);

                        ProcessDatabaseSession.ExecuteCommand(new UpdateSocialImagesCommand(_websiteAuditCrawl.Settings, fetcher, policy, SendProcessUpdateMessage, CancellationToken));
                    }, _websiteAuditCrawl.Settings.DoSeoAudit && _websiteAuditCrawl.Settings.DoSocial);

                    if (CancellationToken.IsCancellationRequested) { return; }
                    DoCommand("amp", "Updating AMP Statistics", () => ProcessDatabaseSession.ExecuteCommand(new UpdateAmpUrlStatusCommand(SendProcessUpdateMessage, CancellationToken)), _configuration.CrawlAmpUrls);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Database-backed caches keep link statistics in a sidecar SQLite file that is
                    // applied straight to the audit database path. Otherwise an in-memory command
                    // updates links through the process session. Both paths share the stage name
                    // link-table-counts.
                    if (_websiteAuditCrawl.CacheType.IsDatabaseBacked())
                    {
                        DoCommand("link-table-counts", "Updating Link Totals", () =>
                        {
                            // The sidecar path is LinkStatsSqliteCache.DatabasePath resolved
                            // against the crawl's data directory.
                            var stats = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, LinkStatsSqliteCache.DatabasePath);

                            // When the sidecar is absent, only a warning is written. The stage is
                            // still recorded as complete, so reports can lack link totals without
                            // the step being retried.
                            if (File.Exists(stats))
                            {
                                using var cache = new LinkStatsSqliteCache(_websiteAuditCrawl.DataDirectoryPath, 10000, 20, Logger);
                                cache.ApplyToDatabase(_websiteAuditCrawl.DatabasePath);
                            }
                            else
                            {
                                Logger.Warning(
                                    "Link stats sidecar not found at {SidecarPath} — " +
                                    "link finalization will be skipped, reports may have " +
                                    "incomplete link data",
                                    stats);
                            }
                        }, processOutgoing || processVisibleLinks);
                    }
                    else
                    {
                        DoCommand("link-table-counts", "Updating Link Totals", () => ProcessDatabaseSession.ExecuteCommand(new UpdateLinksFromLinkStatsInMemoryCommand(_websiteAuditCrawl.Id, _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis, SendProcessUpdateMessage, CancellationToken)), processOutgoing || processVisibleLinks);
                    }
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Runs only when link analysis is configured and compressed link analysis is
                    // off.
                    DoCommand("internal-link-counts", "Analyzing Internal Links", () => ProcessDatabaseSession.ExecuteCommand(new UpdateInternalLinkCountsCommand(SendProcessUpdateMessage, CancellationToken)), processInternal);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Anchor text and outgoing link counts run when either outgoing link analysis
                    // or visible external link analysis is enabled.
                    DoCommand("anchor-text-counts", "Analyzing Anchor Text", () => ProcessDatabaseSession.ExecuteCommand(new InsertAnchorTextCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), processOutgoing || processVisibleLinks);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("outgoing-links", "Analyzing Outgoing Links", () => ProcessDatabaseSession.ExecuteCommand(new UpdateOutgoingLinksCountCommand(_websiteAuditCrawl, SendProcessUpdateMessage, CancellationToken)), processOutgoing || processVisibleLinks);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // This and the following steps up to isolated URLs run only for an SEO audit.
                    DoCommand("redirects", "Analyzing Redirects", () => ProcessDatabaseSession.ExecuteCommand(new UpdateRedirectUrlStatusCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), _configuration.DoSeoAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("http-https", "Updating URLs Resolving to HTTP and HTTPS", () => ProcessDatabaseSession.ExecuteCommand(new UpdateUrlsWithMixedProtocolsCommand(_configuration, SendProcessUpdateMessage, CancellationToken)), _configuration.DoSeoAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("canonicals", "Analyzing Canonical URLs", () => ProcessDatabaseSession.ExecuteCommand(new UpdateCanonicalIndexableStatusCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), _configuration.DoSeoAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("canonical-counts", "Updating Incoming Canonical Statistics", () => ProcessDatabaseSession.ExecuteCommand(new UpdateIncomingCanonicalCountCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), _configuration.DoSeoAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("isolated-urls", "Analyzing Isolated URLs", () => ProcessDatabaseSession.ExecuteCommand(new UpdateIsolatedUrlsCommand(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), _configuration.DoSeoAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Technology detection needs a front-end audit and the Bot crawler type; other
                    // crawler types skip it.
                    DoCommand("wappalyzer-applications", "Analyzing Technologies", () => ProcessDatabaseSession.ExecuteCommand(new WappalyzerApplicationsProcessCommand(SendProcessUpdateMessage, CancellationToken)), _configuration.DoFrontEndAudit && _configuration.CrawlerType == CrawlerType.Bot);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Code-coverage style sheet analysis runs only when the crawl collected parsed
                    // style sheets. The script step below follows the same rule for parsed
                    // scripts.
                    DoCommand("updating-stylesheets", "Analyzing Style Sheets", () => ProcessDatabaseSession.ExecuteCommand(new UpdateStyleSheetsCommand(_websiteAuditCrawl.ParsedStyleSheets, SendProcessUpdateMessage, CancellationToken)), _configuration.DoCodeCoverageAudit && _websiteAuditCrawl.ParsedStyleSheets.HasItems());
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("updating-scripts", "Analyzing Javascript Files", () => ProcessDatabaseSession.ExecuteCommand(new UpdateScriptsCommand(_websiteAuditCrawl.ParsedScripts, SendProcessUpdateMessage, CancellationToken)), _configuration.DoCodeCoverageAudit && _websiteAuditCrawl.ParsedScripts.HasItems());
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("updating-cookies", "Analyzing Cookies", () => ProcessDatabaseSession.ExecuteCommand(new UpdateCookieCountCommand(SendProcessUpdateMessage, CancellationToken)), _configuration.DoFrontEndAudit);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("sitemaps", "Analyzing XML Sitemap URLs", () => ProcessDatabaseSession.ExecuteCommand(new UpdateSitemapUrlStatusesCommand2(_websiteAuditCrawl.Id, SendProcessUpdateMessage, CancellationToken)), _configuration.CrawlSitemaps);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // A second index pass placed after the statistics updates. Like the first, it
                    // ignores the stage check and reruns on every resume.
                    DoCommand("create-duplicate-indexes", "Re-indexing Audit Data", () => ProcessDatabaseSession.ExecuteCommand(new CreateAuditorReportIndexesCommand(_websiteAuditCrawl, analyze: true, SendProcessUpdateMessage, CancellationToken)), ignoreStageCheck: true);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // URL rank percentiles need outgoing link analysis, which is SEO audit plus
                    // link analysis. The homepage rank check after it needs only link analysis.
                    DoCommand("internal-link-url-percentiles", "Updating URL Rank", () => ProcessDatabaseSession.ExecuteCommand(new UpdateInternalFollowedIncomingLinkUrlPercentileCommand2(SendProcessUpdateMessage, CancellationToken)), processOutgoing);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("internal-home-url-percentiles", "Verifying URL Rank", () => ProcessDatabaseSession.ExecuteCommand(new UpdateHomepageUrlRankCommand(SendProcessUpdateMessage, CancellationToken)), _configuration.LinkAnalysis);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Near-duplicate analysis needs duplicate and similar content enabled and a
                    // site that is not large. For example, 60,000 internal URLs sets
                    // SkipLargeSiteChecks and disables it.
                    var nearDuplicateEnabled = _configuration.DoDuplicateContent && _configuration.DoSimilarContent && !_websiteAuditCrawl.Settings.SkipLargeSiteChecks;
                    DoCommand("near-duplicate-content", "Analyzing Near Duplicate Content", () => ProcessDatabaseSession.ExecuteCommand(new ProcessNearDuplicateContentCommand(SendProcessUpdateMessage, CancellationToken)), nearDuplicateEnabled);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Runs the spelling suggestion builder with default checker options.
                    DoCommand("spelling-errors", "Analyzing Spelling Errors", () => new SpellingSuggestionBuilder(Logger, new SpellingCheckerOptions()).Build(ProcessDatabaseSession, SendProcessUpdateMessage, CancellationToken), _configuration.CheckSpellings);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    var doGoogleAnalytics = _websiteAuditCrawl.Settings.DoGoogleAnalytics;
                    // Settings marked as version 4 use the GA4 command. Null settings or other
                    // versions fall to the older command. Both branches share the stage name
                    // google-analytics, so either one completing marks the same stage.
                    if (_websiteAuditCrawl.Settings.GoogleAnalyticsSettings is not null && _websiteAuditCrawl.Settings.GoogleAnalyticsSettings.IsVersion4)
                    {
                        DoCommand("google-analytics", "Analyzing Google Analytics URL Data", () => ProcessDatabaseSession.ExecuteCommand(new UpdateGA4UrlMetricsCommand(SendProcessUpdateMessage, CancellationToken)), doGoogleAnalytics);
                        if (CancellationToken.IsCancellationRequested) { return; }
                    }
                    else
                    {
                        DoCommand("google-analytics", "Analyzing Google Analytics URL Data", () => ProcessDatabaseSession.ExecuteCommand(new UpdateGoogleAnalyticsUrlMetricsCommand(SendProcessUpdateMessage, CancellationToken)), doGoogleAnalytics);
                        if (CancellationToken.IsCancellationRequested) { return; }
                    }

                    var doGoogleSearchConsole = _websiteAuditCrawl.Settings.DoGoogleSearchConsole;
                    DoCommand("google-search-console", "Analyzing Google Search Console URL Data", () => ProcessDatabaseSession.ExecuteCommand(new UpdateGoogleSearchConsoleUrlMetricsCommand(_websiteAuditCrawl, SendProcessUpdateMessage, CancellationToken)), doGoogleSearchConsole);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Organic visitor percentiles run when either analytics or search console data
                    // was requested.
                    var doGoogleReports = doGoogleAnalytics || doGoogleSearchConsole;
                    DoCommand("organic-visitors", "Analyzing Organic Visitor Data", () => ProcessDatabaseSession.ExecuteCommand(new OrganicVisitsCalculatePercentileCommand(SendProcessUpdateMessage, CancellationToken)), doGoogleReports);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // The only step without an explicit enabled flag, so it uses the default true.
                    // It receives crawlStatistics, which is null unless crawl-time finalization
                    // produced it, and a callback that logs command titles against the crawl.
                    DoCommand("hints", "Updating and Processing Hints", () => HintStatisticsClient.Generate(Logger, MainDatabaseSession, ProcessDatabaseSession, _configuration, _websiteAuditCrawl, SendProcessUpdateMessage, commandTitle => Log(_websiteAuditCrawl, commandTitle), CancellationToken, crawlStatistics));
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Lost and Found Analysis (runs if previous audit exists)
                    var previousAuditId = GetPreviousAuditCrawlId(websiteAuditCrawl);
                    // Enabled when an earlier finished crawl exists. ProcessLostAndFoundAnalysis
                    // looks the Id up again and also rejects values of zero or less.
                    DoCommand("lost-and-found", "Analyzing Lost and Found URLs", () => ProcessLostAndFoundAnalysis(websiteAuditCrawl), previousAuditId.HasValue, ignoreStageCheck: false);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Crawl maps are generated only for website crawls that stay under the graph
                    // generator's URL threshold.
                    var doCrawlmap = _websiteAuditCrawl.Settings.CrawlWebsite && !ForceDirectedGraphGenerator.ExceedsMaximumUrlThreshold(_websiteAuditCrawl);
                    DoCommand("generating-crawlmap-visualization-data", "Generating Crawlmap Visualization Data", () =>
                    {
                        var settings = new ForceDirectedSettings()
                        {
                            WebsiteAuditCrawlId = websiteAuditCrawl.Id
                        };

                        // Full crawl map data. The following step builds the sampled variant,
                        // which differs only by SampleData being true.
                        ForceDirectedGraphGenerator.GenerateCrawlData(websiteAuditCrawl, settings, ProcessDatabaseSession);
                    }, doCrawlmap);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("generating-sampled-crawlmap-visualization-data", "Generating Sampled Crawlmap Visualization Data", () =>
                    {
                        var settings = new ForceDirectedSettings
                        {
                            WebsiteAuditCrawlId = websiteAuditCrawl.Id,
                            SampleData = true
                        };

                        ForceDirectedGraphGenerator.GenerateCrawlData(websiteAuditCrawl, settings, ProcessDatabaseSession);
                    }, doCrawlmap);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Same condition as doCrawlmap, evaluated again for the directory
                    // visualisations.
                    var doDirectoryMap = _websiteAuditCrawl.Settings.CrawlWebsite && !ForceDirectedGraphGenerator.ExceedsMaximumUrlThreshold(_websiteAuditCrawl);
                    DoCommand("generating-directory-visualization-data", "Generating Directory Visualization Data", () =>
                    {
                        var settings = new ForceDirectedSettings
                        {
                            WebsiteAuditCrawlId = websiteAuditCrawl.Id
                        };

                        // Full directory data, followed by a sampled variant with SampleData set.
                        ForceDirectedGraphGenerator.GenerateDirectoryData(websiteAuditCrawl, settings, ProcessDatabaseSession);
                    }, doDirectoryMap);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("generating-sampled-directory-visualization-data", "Generating Sampled Directory Visualization Data", () =>
                    {
                        var settings = new ForceDirectedSettings
                        {
                            WebsiteAuditCrawlId = websiteAuditCrawl.Id,
                            SampleData = true,
                        };

                        ForceDirectedGraphGenerator.GenerateDirectoryData(websiteAuditCrawl, settings, ProcessDatabaseSession);
                    }, doDirectoryMap);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Ssl Certificate Validation
                    var doSslCheck = _websiteAuditCrawl.Settings.DoSecurity && !_websiteAuditCrawl.Url.Contains("localhost") && !_websiteAuditCrawl.Url.Contains("127.0.0.1") && (_websiteAuditCrawl.SslValidatorResult == null || !_websiteAuditCrawl.SslValidatorResult.Checked);
                    DoCommand("ssl-validation", "Checking Server Security Protocols", () =>
                    {
                        // The check runs on its own task and is waited on for up to 240,000 ms
                        // (240 s) without the audit token. If the wait times out, DoCommand
                        // proceeds and the task is left to finish on its own.
                        var auditProcess = Task.Run(() =>
                        {
                            var uri = UriHelper.TryCreate(_websiteAuditCrawl.Url);
                            using var sslValidator = new SslValidator(_configuration);
                            // The result is stored on the crawl object and reaches the main
                            // database through UpdateWebsiteCrawl in DoCommand's finally block.
                            _websiteAuditCrawl.SslValidatorResult = sslValidator.Check(uri);
                        });

                        Task.WaitAll(new Task[] { auditProcess },
                    240000, CancellationToken.None);
                    }, doSslCheck);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Website Analysis
                    DoCommand("domain-information", "Gathering Domain Information", () =>
                    {
                        var process = Task.Run(() =>
                        {
                            // An existing analysis is reused, or a new one is created when none is
                            // stored. Nothing is fetched when the stored analysis is already
                            // Complete.
                            var websiteAnalysis = ProcessDatabaseSession.Query(new GetWebsiteAnalysisQuery(_websiteAuditCrawl.Id)) ?? new WebsiteAnalysis();
                            if (!websiteAnalysis.Complete)
                            {
                                var websiteAnalyzerStopwatch = Stopwatch.StartNew();
                                // The flag is shared by the completion callback, the polling loop
                                // below and Analyzer_Message, and is reset before the analyzer
                                // starts.
                                _websiteAnalyzerCompleted = false;
                                var uri = UriHelper.TryCreate(_websiteAuditCrawl.Url);
                                var analyzer = new WebsiteAnalyzer(CancellationToken, uri, _configuration, License);
                                analyzer.Message += Analyzer_Message;
                                WebsiteAnalyzerResults websiteAnalyzerResults = null;
                                // Ignored once the flag is set, so a completion that arrives after
                                // the timeout writes nothing. Otherwise it maps the results, marks
                                // them complete and saves them.
                                Action<WebsiteAnalyzerResults> onComplete = (result) =>
                                {
                                    if (_websiteAnalyzerCompleted) { return; }
                                    websiteAnalyzerResults = result;
                                    websiteAnalyzerStopwatch.Stop();
                                    IncrementAndUpdateProgressCounter();
                                    LogEvent(_websiteAuditCrawl, "Saved Domain Information");
                                    if (websiteAnalyzerResults is not null)
                                    {
                                        var websiteAnalysisNew = new WebsiteAuditMappers().WebsiteAnalyzerResultsToWebsiteAnalysis(websiteAnalyzerResults);
                                        // Copies the Id of the analysis read or created above onto
                                        // the newly mapped object before it is written.
                                        websiteAnalysisNew.Id = websiteAnalysis.Id;
                                        websiteAnalysisNew.Complete = true;
                                        // The new analysis is serialized before the
                                        // insert-or-update command is executed.
                                        InsertOrUpdateWebsiteAnalysisCommand.Serialize(websiteAnalysisNew);
                                        ProcessDatabaseSession.ExecuteCommand(new InsertOrUpdateWebsiteAnalysisCommand(websiteAnalysisNew));
                                    }

                                    LogEvent(_websiteAuditCrawl, "Finished Domain Information");
                                    // Set only after the save, so the polling loop exits early
                                    // only once the data is written.
                                    _websiteAnalyzerCompleted = true;
                                };
                                analyzer.Complete += onComplete;
                                LogEvent(_websiteAuditCrawl, "Fetching Domain Information");
                                analyzer.Analyze();
                                // Polls once a second for at most 240 iterations, roughly 240 s.
                                // The outer wait uses the same 240,000 ms limit, and whichever is
                                // reached first ends the step.
                                for (var i = 0; i < 240; i++)
                                {
                                    if (_websiteAnalyzerCompleted) { break; }
                                    Thread.Sleep(1000);
                                }

                                // Forces the flag on after the wait, so late Complete or Message
                                // events are ignored, then detaches both handlers.
                                _websiteAnalyzerCompleted = true;
                                analyzer.Message -= Analyzer_Message;
                                analyzer.Complete -= onComplete;
                            }
                        });

                        Task.WaitAll(new Task[] { process },
                    240000, CancellationToken.None);
                    }, true);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Update Chart Data
                    DoCommand(ChartDataStage, "Building Chart Data", () =>
                    {
                        // The as-cast yields null when the session is not the concrete
                        // ProcessDatabaseSession type.
                        var processDatabaseSession = ProcessDatabaseSession as ProcessDatabaseSession;
                        // Example: a first run deletes the saved queries and records the cleared
                        // sentinel. If it is then cancelled, the chart stage stays unmarked
                        // because it is resumable. The resumed run rebuilds the cache but skips
                        // the deletion.
                        var doDelete = BuildAuditStatisticProcess.ShouldDeleteSavedQueries(_websiteAuditCrawl.WebsiteAuditProgress);

                        // The cache is built only for crawls that are not scheduled.
                        SavedQueryCache.GenerateSaveQueryCache(processDatabaseSession, doDelete, buildCache: !websiteAuditCrawl.Scheduled, null, CancellationToken, () =>
                        {
                            // Once the saved queries have been deleted, record the "cleared" sentinel so a
                            // rerun of this step doesn't delete them again.
                            _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(ChartDataClearedStage);
                            // Persisted at once, so the sentinel survives even if the run stops
                            // before the stage finishes.
                            UpdateWebsiteCrawl();
                        });
                    }, true);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Read after chart data and used by the history step and to decide whether
                    // previous template names are copied.
                    reauditingFailedUrls = _websiteAuditCrawl.ReAuditFailedUrls;

                    // Build History Data
                    DoCommand("build-history-data", "Building History Data", () =>
                    {
                        // The direct casts throw for any other session implementation. DoCommand
                        // catches and logs that, and the stage is still marked complete.
                        var command = new WebsiteAuditCrawlUpdater(Logger, (MainDatabaseSession)MainDatabaseSession, (ProcessDatabaseSession)ProcessDatabaseSession, _websiteAuditCrawl);
                        // Historic hint statistics are reset before the update runs with the
                        // re-audit flag.
                        command.ResetPreviousHistoricHintStatisticsDataWhenReauditingFailedUrls();
                        command.Update(reauditingFailedUrls);
                    }, true);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    DoCommand("build-historical-data", "Building Historical Data", () =>
                    {
                        // The audit is deserialized before the historical data fetcher adds, syncs
                        // and builds its data.
                        var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
                        websiteAudit.DeserializeAll();
                        HistoricalDataFetcher.AddHistoricalData(MainDatabaseSession, ProcessDatabaseSession, websiteAudit, websiteAuditCrawl);
                        HistoricalDataFetcher.SyncHistoricalData(LoggerInstance.LokiLogger, websiteAudit);
                        HistoricalDataFetcher.BuildData(websiteAudit, true, websiteAuditCrawl.Id);

                        // The audit-finished webhook is sent only in cloud mode and only when a
                        // webhook URL is configured.
                        if (DalrotixConfig.IsCloud && StaticServiceProvider.Common.SettingsHelper.Settings.AuditFinishedWebhookUrl.IsNotNullOrEmpty())
                            WebHookSender.AuditFinished(_websiteAuditCrawl, ProcessDatabaseSession);
                    }, true);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Build Template Data
                    DoCommand("build-template-data", "Building Template Data", () =>
                    {
                        var builder = new HtmlTemplateSavedQueryBuilder(ProcessDatabaseSession, Logger);
                        builder.BuildSavedQueries(_websiteAuditCrawl.Id);
                    }, true);

                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Previous template names are copied only when the run is not a re-audit of
                    // failed URLs.
                    var copyTemplateNames = !reauditingFailedUrls;
                    DoCommand("update-previous-template-names", "Updating Previous Template Names", () =>
                    {
                        IProcessDatabaseSession previousProcessDatabaseSession = null;
                        // Matches only when previous hint statistics exist and point at a crawl Id
                        // above zero.
                        if (_websiteAuditCrawl.PreviousHintStatistics is { WebsiteAuditCrawlId: > 0 })
                        {
                            var previousWebsiteAuditCrawlId = _websiteAuditCrawl.PreviousHintStatistics.WebsiteAuditCrawlId;
                            var previousWebsiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(previousWebsiteAuditCrawlId));

                            if (previousWebsiteAuditCrawl is not null && previousWebsiteAuditCrawl.Id > 0)
                            {
                                previousWebsiteAuditCrawl.DeserializeAll();
                                // The previous session stays null when no usable previous crawl is
                                // found, and is passed to the command as null.
                                previousProcessDatabaseSession = Dalrotix.Core.Data.ProcessDatabaseSession.CreateOrGet(previousWebsiteAuditCrawl, Logger);
                            }
                        }

                        var domain = UriHelper.TryCreate(_websiteAuditCrawl.Url).Host;
                        // Runs with a no-op progress callback and CancellationToken.None, so this
                        // step neither reports progress nor stops on cancellation.
                        ProcessDatabaseSession.ExecuteCommand(
                            new UpdateNameFromPreviousAuditCommand(
                                websiteAuditCrawl.Id,
                                domain,
                                MainDatabaseSession,
                                previousProcessDatabaseSession,
                                (message, completion, processed, total) => { },
                                CancellationToken.None)
                        );
                    }, copyTemplateNames);
                    if (CancellationToken.IsCancellationRequested) { return; }

                    // Clean up bloom filter databases
                    DoCommand("clean-bloom-filters", "Syncing Audit Data", () =>
                    {
                        try
                        {
                            // Bloom filter databases in <data directory>/bloom are removed on
                            // every run because the stage check is ignored. Deletion errors are
                            // logged at Information level and swallowed, so the stage still
                            // completes.
                            var bloomDir = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "bloom");
                            if (Directory.Exists(bloomDir))
                            {
                                BuildAuditStatisticProcess.ForceDeleteDirectory(bloomDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Information(ex, "Error deleting bloom filter databases");
                        }
                    }, executeProcess: true, ignoreStageCheck: true);

                    if (CancellationToken.IsCancellationRequested) { return; }

                    try
                    {
                        // Existing report JSON for the crawl's Uuid is deleted before everything
                        // is regenerated. Cancellation ends generation quietly, and other errors
                        // are only logged.
                        if (_reportJsonBuilder is not null && !CancellationToken.IsCancellationRequested)
                        {
                            try
                            {
                                _reportJsonBuilder.DeleteAllAsync(_websiteAuditCrawl.Uuid, CancellationToken).GetAwaiter().GetResult();
                                _reportJsonBuilder.GenerateAllAsync(_websiteAuditCrawl.Uuid, CancellationToken).GetAwaiter().GetResult();
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "Failed to generate report JSON for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                            }
                        }
                    }
                    finally
                    {
                        // Report building is marked Complete even if JSON generation failed. A
                        // cancellation before this block returns earlier and leaves it Running.
                        _websiteAuditCrawl.WebsiteAuditProgress.BuildingReports = WebsiteAuditProgressState.Complete;
                        UpdateWebsiteCrawl();
                    }

                    // Reached only when no step returned early on cancellation.
                    ProcessScheduler.Finished();
                    GCManager.CollectAtStageEnd();
                    Logger.Information(
                        "Finished post-audit processing — final memory: {MemoryMB:N0} MB",
                        GC.GetTotalMemory(false) / (1024.0 * 1024.0));
                    LogEvent(_websiteAuditCrawl, "Finished Processing Audit Data");
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside DoCommand. Progress is left in whatever
                    // state it had reached.
                    Logger?.Error(ex, "Website Audit: An error occurred whilst generating export files.");
                }
            }, CancellationToken.None)
                .Wait(CancellationToken.None);

            // Runs after the background task has ended, whatever the outcome.
            ExecuteTruncateWalCheckPoints();

            // Clears Dapper's cache of query metadata built up during processing.
            Dapper.SqlMapper.PurgeQueryCache();
            sw.Stop();
        }

        /// <summary>
        /// Files are deleted first, after resetting their attributes to Normal so read-only files
        /// can go. Directories are then removed longest path first, so bloom/a/b goes before
        /// bloom/a, and the root goes last. Each non-recursive Delete needs an empty directory.
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                Directory.Delete(dir, false);
            }

            Directory.Delete(path, false);
        }

        internal static bool ShouldSkipLargeSiteChecks(IProcessDatabaseSession processDatabaseSession)
        {
            // Counts UrlResource rows whose UrlType is Internal.
            var internalUrlCount = processDatabaseSession.Query((connection, transaction) => connection.ExecuteScalarSafe<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = @Internal", new { Internal = UrlType.Internal }));

            return internalUrlCount > LargeSiteUrlCount;
        }

        /// <summary>
        /// When not cancelled, every stage is marked. When cancelled, only non-resumable stages
        /// are. For example, a cancelled redirects stage is marked, but a cancelled
        /// build-chart-data stage is not and runs again on resume.
        /// </summary>
        internal static bool ShouldMarkStageComplete(string stage, bool cancelled) => !cancelled || !ResumableStages.Contains(stage);

        // True until the "cleared" sentinel for the chart data has been recorded.
        internal static bool ShouldDeleteSavedQueries(WebsiteAuditProgress progress) => !progress.HasCompletedStage(ChartDataClearedStage);

        /// <summary>
        /// Compares this crawl with the most recent earlier finished crawl of the same audit,
        /// writing results to a separate lost-and-found database in the data directory. It
        /// classifies URLs first, then hint changes. Any exception, cancellation included, is
        /// logged here and never reaches DoCommand, so the stage is still marked complete.
        /// </summary>
        private void ProcessLostAndFoundAnalysis(WebsiteAuditCrawl websiteAuditCrawl)
        {
            try
            {
                Logger.Information("Starting Lost and Found analysis for crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

                var previousAuditId = GetPreviousAuditCrawlId(websiteAuditCrawl);
                // A missing Id, or one of zero or less, ends the analysis quietly.
                if (!previousAuditId.HasValue || previousAuditId.Value <= 0)
                {
                    Logger.Information("No previous audit found, skipping Lost and Found analysis");
                    return;
                }

                var archiveBasePath = websiteAuditCrawl.DataDirectoryPath;
                var lostAndFoundManager = new LostAndFound.LostAndFoundDatabaseManager(archiveBasePath, Logger);

                // Load previous audit
                var previousAudit = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(previousAuditId.Value));
                // Without the previous crawl's database file there is nothing to compare, so the
                // analysis stops with a warning.
                if (!File.Exists(previousAudit.DatabasePath))
                {
                    Logger.Warning("Previous audit database not found at {Path}", previousAudit.DatabasePath);
                    return;
                }

                // Ensure previous audit has hint data
                MigrateUrlHintsIfNeeded(previousAudit);

                // Create Lost and Found database for archive
                string lostAndFoundDbPath;
                // The connection is used only to create the tables and is disposed right away. The
                // later commands receive the database path instead.
                using (var lostAndFoundConnection = lostAndFoundManager.CreateDatabase(websiteAuditCrawl.Id))
                {
                    lostAndFoundDbPath = lostAndFoundManager.GetDatabasePath(websiteAuditCrawl.Id);
                    var createTablesCommand = new CreateLostAndFoundTablesCommand();
                    CreateLostAndFoundTablesCommand.Execute(lostAndFoundConnection);
                    Logger.Information("Created Lost and Found database at {Path}", lostAndFoundDbPath);
                }

                // Step 1: Analyze URLs (Missing/New/Remained)
                SendProcessUpdateMessage("Classifying URLs (Remained/New/Missing)", 10, 0, 100);
                var urlAnalysisCommand = new AnalyzeLostAndFoundUrlsCommand(websiteAuditCrawl, lostAndFoundDbPath, previousAudit, SendProcessUpdateMessage, CancellationToken);
                ProcessDatabaseSession.ExecuteCommand(urlAnalysisCommand);

                // A cancellation between the two steps returns without the completion message.
                if (CancellationToken.IsCancellationRequested)
                {
                    Logger.Information("Cancelled after URL analysis");
                    return;
                }

                // Step 2: Analyze Hints
                SendProcessUpdateMessage("Analyzing hint changes", 50, 0, 100);
                var hintAnalysisCommand = new AnalyzeLostAndFoundHintsCommand(
                    websiteAuditCrawl.Id,
                    websiteAuditCrawl.DatabasePath,
                    lostAndFoundDbPath,
                    previousAudit,
                    SendProcessUpdateMessage,
                    CancellationToken);
                ProcessDatabaseSession.ExecuteCommand(hintAnalysisCommand);

                if (CancellationToken.IsCancellationRequested)
                {
                    Logger.Information("Cancelled after hint analysis");
                    return;
                }

                SendProcessUpdateMessage("Lost and Found analysis complete", 100, 100, 100);
                Logger.Information("Completed Lost and Found analysis for crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during Lost and Found analysis for crawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Returns the highest Id below the current crawl among Finished crawls of the same audit.
        /// For example, with finished crawls 5 and 8 and current crawl 9, it returns 8. It returns
        /// null when none exists or when the query throws.
        /// </summary>
        private long? GetPreviousAuditCrawlId(WebsiteAuditCrawl currentCrawl)
        {
            try
            {
                return MainDatabaseSession.Query((connection, transaction) => connection.ExecuteScalar<long?>(@"SELECT Id
                          FROM WebsiteAuditCrawl
                          WHERE WebsiteAuditId = @WebsiteAuditId
                            AND Id < @CurrentCrawlId
                            AND Status = @Status
                          ORDER BY Id DESC
                          LIMIT 1", new
                {
                    WebsiteAuditId = currentCrawl.WebsiteAuditId,
                    CurrentCrawlId = currentCrawl.Id,
                    Status = WebsiteAuditorStatus.Finished
                }, transaction));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting previous audit crawl ID for crawl {WebsiteAuditCrawlId}", currentCrawl.Id);
                return null;
            }
        }

        /// <summary>
        /// Opens the previous crawl's database through a scoped lease, disposed at the end of the
        /// using block. It migrates URL hints unless a UrlHints table exists and holds at least one
        /// row. Failures are only logged, and lost-and-found continues with whatever hint data the
        /// previous crawl already had.
        /// </summary>
        private void MigrateUrlHintsIfNeeded(WebsiteAuditCrawl previousWebsiteAuditCrawl)
        {
            try
            {
                Logger.Information("Checking if UrlHints migration is needed for previous crawl {PreviousWebsiteAuditCrawlId}", previousWebsiteAuditCrawl.Id);

                // Check if migration is needed within a scoped session lease that is disposed
                // once the check and the migration have finished.
                using (var previousProcessSessionLease = ProcessDatabaseSessionCache.AcquireScoped(
                    previousWebsiteAuditCrawl.DatabasePath,
                    Logger))
                {
                    var previousDatabaseSession = previousProcessSessionLease.Session;
                    // Returns true only when the table exists and has rows. A missing table or an
                    // empty table both trigger migration.
                    if (previousDatabaseSession.Query((connection, transaction) =>
                        {
                            // Check if UrlHints table exists
                            var tableExists = connection.ExecuteScalar<int?>(
                                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='UrlHints'", transaction: null) > 0;

                            if (!tableExists)
                                return false;

                            // Check if table has data
                            var hasData = connection.ExecuteScalar<int?>(
                                "SELECT COUNT(*) FROM UrlHints", transaction: null) > 0;

                            return hasData;
                        }))
                    {
                        Logger.Information("UrlHints table already exists in previous crawl {PreviousWebsiteAuditCrawlId}, skipping migration", previousWebsiteAuditCrawl.Id);
                        return;
                    }

                    Logger.Information("UrlHints table missing in previous crawl {PreviousWebsiteAuditCrawlId}, starting migration", previousWebsiteAuditCrawl.Id);

                    // Run migration
                    var migrationCommand = new MigrateUrlHintsCommand(
                        previousWebsiteAuditCrawl,
                        SendProcessUpdateMessage,
                        CancellationToken);

                    // The migration runs against the previous crawl's session, not the current
                    // one.
                    previousDatabaseSession.ExecuteCommand(migrationCommand);
                    Logger.Information("Completed UrlHints migration for previous crawl {PreviousWebsiteAuditCrawlId}", previousWebsiteAuditCrawl.Id);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during UrlHints migration for previous crawl {PreviousWebsiteAuditCrawlId}. Lost and Found will use limited hint data.", previousWebsiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Wraps one pipeline step. It logs memory, returns early on cancellation, then skips
        /// disabled or already-recorded stages, runs the action and catches its errors. In the
        /// finally block it records the stage, persists the crawl and advances the progress
        /// counter. Errors never propagate, so later steps still run after a failed one.
        /// </summary>
        private void DoCommand(string stage, string commandTitle, Action action, bool executeProcess = true, bool ignoreStageCheck = false)
        {
            var cancelled = false;

            var memoryBefore = GC.GetTotalMemory(false);
            Logger.Information("Starting {CommandTitle} ({Stage}) — memory: {MemoryMB:N0} MB", commandTitle, stage, memoryBefore / (1024.0 * 1024.0));


            // This return happens before the try block, so the finally never runs: no stage is
            // recorded, nothing is persisted and the counter is not advanced.
            if (CancellationToken.IsCancellationRequested) { return; }

            var sw = Stopwatch.StartNew();

            try
            {
                // doesn't process the command if the setting isn't enabled
                if (!executeProcess)
                {
                    Logger.Information("Skipping {CommandTitle} — not enabled", commandTitle);
                    return;
                }

                // Skip a stage that's already complete (a resume), unless the caller must rerun it (ignoreStageCheck).
                var skip = _websiteAuditCrawl.WebsiteAuditProgress.HasCompletedStage(stage);
                if (!ignoreStageCheck && skip)
                {
                    Logger.Information("Skipping {CommandTitle} — already completed", commandTitle);
                    return;
                }

                Log(_websiteAuditCrawl, commandTitle);

                // Runs the step only after its title has been logged against the crawl.
                action();
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                Logger.Information("Website Audit: {Command} stopped because the audit was cancelled", commandTitle);
            }
            catch (Exception ex)
            {
                // The error is logged and the step still counts as finished, so the stage is
                // recorded and is not retried on resume.
                Logger.Error(ex, "Website Audit: Error in {Command}", commandTitle);
            }
            finally
            {
                // Errors and disabled or skipped steps all record the stage. Only a cancelled
                // resumable stage stays unrecorded.
                var markStageComplete = ShouldMarkStageComplete(stage, cancelled);
                if (markStageComplete)
                {
                    _websiteAuditCrawl.WebsiteAuditProgress.AddBuildingReportProgressStage(stage);
                }
                // Progress is persisted to the main database after every step, whether it
                // succeeded, failed or was skipped.
                UpdateWebsiteCrawl();
                IncrementAndUpdateProgressCounter();
                sw.Stop();
                var memoryAfter = GC.GetTotalMemory(false);
                var memoryDelta = memoryAfter - memoryBefore;
                Logger.Information(
                    "Completed {CommandTitle} ({Stage}) in {ElapsedMs}ms — memory: {MemoryMB:N0} MB (delta: {DeltaMB:+#,##0;-#,##0;0} MB)",
                    commandTitle,
                    stage,
                    sw.ElapsedMilliseconds,
                    memoryAfter / (1024.0 * 1024.0),
                    memoryDelta / (1024.0 * 1024.0));
            }
        }

        /// <summary>
        /// Used as the progress callback for every command. Only the message text is logged;
        /// completion, processed and total are ignored.
        /// </summary>
        private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
        {
            Log(_websiteAuditCrawl, message);
        }

        /// <summary>
        /// Analyzer messages are dropped once the domain analysis is marked complete or has timed
        /// out.
        /// </summary>
        private void Analyzer_Message(string message, WebsiteAnalyzerResults results)
        {
            if (_websiteAnalyzerCompleted) { return; }
            LogEvent(_websiteAuditCrawl, message);
        }

        public override object GetProgressState()
        {
            return _crawledLog;
        }

        /// <summary>
        /// Cancellation is handed to the process scheduler.
        /// </summary>
        public override void Cancel()
        {
            ProcessScheduler.Cancel();
        }

        public override void Dispose()
        {

        }

        public override IProcessScheduler GetProcessScheduler()
        {
            return Dalrotix.Core.Processing.Process.DefaultProcessScheduler(41);
        }

        /// <summary>
        /// Serializes the crawl, writes it through the update command with the given re-audit flag,
        /// then runs a passive checkpoint on the main database. Every call in this class uses the
        /// default false.
        /// </summary>
        public void UpdateWebsiteCrawl(bool reauditingFailedUrls = false)
        {
            _websiteAuditCrawl.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl, reauditingFailedUrls));
            MainDatabaseSession.ExecutePassiveWalCheckPoint();
        }

        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }

        /// <summary>
        /// Written by the analyzer's completion callback and the polling loop, and read by
        /// Analyzer_Message, all within the domain-information step.
        /// </summary>
        private bool _websiteAnalyzerCompleted;
    }
}
