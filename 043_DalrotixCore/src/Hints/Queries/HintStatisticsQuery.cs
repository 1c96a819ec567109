/*
 * Builds hint statistics for one website audit crawl by running a sequence of database steps,
 * chosen by the crawl's settings, and then deriving coverages and scores from the statistics.
 * Execute queues one step at a time into a shared action list. ProcessCommands runs that step on a
 * pool thread, logs its time and memory, clears the list and checks for cancellation. A failing
 * step is logged and the sequence goes on. Cancellation skips the remaining work, but the results
 * built so far are still returned.
 */
using System.Data;
using Serilog;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using WebsiteAuditCrawlSettings = Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.Hints.Queries;

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    private readonly WebsiteAuditCrawlSettings _settings;

    private readonly IWebsiteAuditorConfiguration _configuration;

    private readonly bool _runHtmlTemplateCommands;

    /// <summary>
    /// ProcessCommands runs only index 0 and then clears the list, so Execute adds exactly one
    /// action before each call.
    /// </summary>
    private readonly List<Action<IDbConnection>> _actions = [];

    private readonly bool _isChromeCrawl;

    private readonly HintStatistics _statistics;

    private readonly CancellationToken _cancellationToken;

    private readonly ILogger _logger;

    private readonly HintStatisticsQueryResults _results;

    public HintStatisticsQuery(
        WebsiteAuditCrawl websiteAuditCrawl,
        IWebsiteAuditorConfiguration configuration,
        ILogger logger,
        bool runHtmlTemplateCommands,
        CancellationToken cancellationToken,
        Action<string> updateProcessLogEvent
    )
    {
        _logger = logger.ForContext(GetType());
        _websiteAuditCrawl = websiteAuditCrawl;
        _settings = websiteAuditCrawl.Settings;
        _configuration = configuration;
        _runHtmlTemplateCommands = runHtmlTemplateCommands;
        _isChromeCrawl = _websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Browser;

        _cancellationToken = cancellationToken;

        // Reusing the crawl's existing statistics object keeps this run's figures in the instance
        // the crawl already holds; a new one is created only when the crawl has none.
        _statistics = websiteAuditCrawl.HintStatistics ?? new HintStatistics
        {
            // carry over ID in case of pause/resume
            WebsiteAuditCrawlId = websiteAuditCrawl.Id
        };

        // The results wrap the same statistics instance, so whatever has been filled in is
        // returned even when Execute stops early.
        _results = new HintStatisticsQueryResults
        {
            HintStatistics = _statistics
        };
    }

    public CancellationToken CancellationToken => _cancellationToken;

    /// <summary>
    /// True for every subdomain setting except None and Exclude.
    /// </summary>
    private bool CrawledSubdomains =>
        _settings.SubdomainConfiguration != SubdomainConfiguration.None &&
        _settings.SubdomainConfiguration != SubdomainConfiguration.Exclude;

    public HintStatisticsQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
    {
        try
        {
            // node action queries
            _actions.Add(ImagesWithAltText);
            ProcessCommands(connection);
            _actions.Add(CrawlData);
            ProcessCommands(connection);

            // needs totals
            if (_settings.DoGoogleAnalytics || _settings.DoGoogleSearchConsole)
            {
                _actions.Add(TotalOrganicVisits);
                ProcessCommands(connection);
            }

            if (_settings.DoKeywordsAnalysis && _settings.DoGoogleSearchConsole)
            {
                _actions.Add(KeywordTotals);
                ProcessCommands(connection);
            }

            // needs count
            if (_settings.CrawlSitemaps || _settings.DoSitemapAnalysis)
            {
                _actions.Add(Sitemaps);
                ProcessCommands(connection);
            }

            //optional
            if (_settings.DoSeoAudit && _settings.DoLinkAnalysis)
            {
                _actions.Add(Links);
                ProcessCommands(connection);
            }

            // && binds tighter than ||, so this runs when SEO audit and external URLs are both on,
            // or whenever subdomains were crawled, even with SEO audit off.
            if (_settings.DoSeoAudit && _settings.DoExternalUrls || CrawledSubdomains)
            {
                _actions.Add(ExtractDomainStatistics);
                ProcessCommands(connection);
            }

            // These run only after every queued database step has finished. BenchMark swallows
            // errors, so scoring still runs if building coverages fails.
            BenchMark("BuildCoverages", () => HintStatisticsClient.BuildCoverages(_statistics));
            BenchMark("HintScoreCalculator", () => HintScoreCalculator.Scores(
                _logger, _websiteAuditCrawl, _statistics, _settings, isTemplate: false));
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            // The filter means only cancellation of this query's own token counts as a stop; any
            // other OperationCanceledException reaches the general catch and is logged as an
            // error.
            _logger.Information(
                "Building hint statistics stopped for {WebsiteAuditCrawlId}",
                _websiteAuditCrawl.Id
            );
        }
        catch (Exception ex)
        {
            _logger.Error(
                ex,
                "An error occurred whilst building hint statistics for {WebsiteAuditCrawlId}",
                _websiteAuditCrawl.Id
            );
        }

        // Execute reaches this return after success, cancellation or error alike.
        return _results;
    }

    private void ProcessCommands(IDbConnection connection)
    {
        if (_actions.Count == 0)
        {
            return;
        }

        // Method.Name of the method-group delegate gives the step's name, for example "CrawlData",
        // for both log lines.
        var actionName = _actions[0].Method.Name;
        var memBefore = GC.GetTotalMemory(false);
        var nativeMemBefore = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
        // Dividing by 1048576 (1024 × 1024) turns bytes into MB, so 524288000 bytes logs as 500
        // MB. WorkingSet64 is the whole process working set, managed heap included.
        _logger.Information("Starting {Action} — managed: {ManagedMB:N0} MB, native: {NativeMB:N0} MB",
            actionName, memBefore / 1048576.0, nativeMemBefore / 1048576.0);

        // Each step runs on a pool thread and the caller blocks on it. The task itself gets
        // CancellationToken.None so it always starts, and the wait lets it finish; the token is
        // checked once the step is done and throws OperationCanceledException, which Execute catches.
        Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A failing step is logged and swallowed here, so Wait does not throw for it and
                // Execute moves on to the next step.
                _actions[0].Invoke(connection);
            }
            catch (Exception ex)
            {
                _logger.Error(
                    ex,
                    "An error occurred whilst building hint statistics for {WebsiteAuditCrawlId}",
                    _websiteAuditCrawl.Id
                );
            }
            finally
            {
                sw.Stop();
                var memAfter = GC.GetTotalMemory(false);
                var nativeMemAfter = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                // The three-section delta format shows a sign: -3.6 MB prints as "-4", and 0.3 MB
                // rounds to zero and prints as "0".
                _logger.Information(
                    "Completed {Action} in {ElapsedMs}ms — managed: {ManagedMB:N0} MB (delta: {ManagedDelta:+#,##0;-#,##0;0} MB), native: {NativeMB:N0} MB (delta: {NativeDelta:+#,##0;-#,##0;0} MB)",
                    actionName, sw.ElapsedMilliseconds,
                    memAfter / 1048576.0, (memAfter - memBefore) / 1048576.0,
                    nativeMemAfter / 1048576.0, (nativeMemAfter - nativeMemBefore) / 1048576.0
                );
            }
        }, CancellationToken.None).Wait();
        _actions?.Clear();
        // This throws only after the step has finished and the list is cleared. The throw skips
        // the rest of Execute's try block, including BuildCoverages and the score calculation.
        CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Runs one post-processing step and logs any exception instead of rethrowing it, so the caller
    /// continues.
    /// </summary>
    private void BenchMark(string name, Action action)
    {
        var stopWatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error when measuring {Name} for {WebsiteAuditCrawlId}", name, _websiteAuditCrawl.Id);
        }
        finally
        {
            stopWatch.Stop();
        }
    }

    /// <summary>
    /// Logs the same managed and working-set figures as ProcessCommands, under a label the caller
    /// supplies.
    /// </summary>
    private void LogMemory(string label)
    {
        var managed = GC.GetTotalMemory(false);
        var native = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
        _logger.Information("{Label} — managed: {ManagedMB:N0} MB, native: {NativeMB:N0} MB",
            label, managed / 1048576.0, native / 1048576.0);
    }
}
