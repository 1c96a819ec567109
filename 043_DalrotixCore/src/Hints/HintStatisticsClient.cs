/*
 * Rebuilds a website audit crawl's hint statistics. A process-database query gathers the raw
 * counts, and UpdatesTotals recomputes the triggered and passed counters. The result is stored,
 * attached to the crawl and saved with the crawl to both the main and process databases.
 * Regenerate checks the crawl's state and fetches licensed configuration, then enters the
 * CrawledLog overload of Generate directly. The other public Generate first copies the previous
 * crawl's statistics and refreshes URL resource counters. Afterwards the hint, historical and
 * saved-query caches are dropped, the problem finder runs and small cloud crawls are validated,
 * while BuildCoverages and Coverage turn counts into percentages of a matching base.
 */
using Serilog;
using Dalrotix.Common;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.Core.Hints.Commands;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.Hints.Urls.Commands;
using Dalrotix.Core.Hints.Validation;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Statistics;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using WebsiteAuditCrawlSettings = Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.Hints;

/// <summary>
/// Holds no fields of its own. All state flows through the HintStatistics and WebsiteAuditCrawl
/// arguments, which the methods change in place, and the process-wide configuration read from
/// StaticServiceProvider. Because the statistics object is mutated by several steps in turn (query
/// results, crawl statistics, totals), the order of calls inside Generate decides which values end
/// up serialized and stored.
/// </summary>
public static class HintStatisticsClient
{
    /// <summary>
    /// Rebuilds statistics for a crawl that already exists. The final call passes the CrawledLog
    /// built here, so overload resolution picks the Generate overload that takes a CrawledLog. On
    /// this path neither UpdatePreviousHintStatistics nor the URL resource triggered-hint command
    /// runs, and no CrawlStatistics is supplied, so that argument stays null. When the crawl is not
    /// finished or its crawled log is empty, a new empty HintStatistics is returned and neither
    /// database is written.
    /// </summary>
    public static HintStatistics Regenerate(ILogger logger,
        IMainDatabaseSession mainDatabaseSession,
        ProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> processUpdateMessage,
        Action<string> updateProcessLogEvent,
        CancellationToken token)
    {
        // Only a crawl in the Finished state is regenerated. Any other status logs the crawl id
        // and returns a fresh HintStatistics, so callers still get a non-null object, but the
        // crawl and the databases stay as they were.
        if (websiteAuditCrawl.Status != WebsiteAuditorStatus.Finished)
        {
            logger.Error("Cannot regenerate hint statistics for website audit crawl {WebsiteAuditCrawlId} it is not finished", websiteAuditCrawl.Id);
            return new HintStatistics();
        }

        // Load required configuration.
        var config = StaticServiceProvider.Common.DalrotixConfig;
        // The options depend on whether the host is cloud. The second Generate overload repeats
        // exactly this pair of calls, so both entry paths build their crawled log from the same
        // inputs.
        var crawlLogFactoryOptions = CrawledLogFactoryOptions.Create(websiteAuditCrawl, config.IsCloud);
        var crawledLog = CrawledLogFactory.Create(logger, crawlLogFactoryOptions, config);

        // A crawl with zero crawled entries has nothing to aggregate. Returning here also avoids
        // the license request below, so an empty crawl causes no network or licensing traffic.
        if (crawledLog.CrawlCount == 0)
        {
            logger.Warning("No crawled URLs found for website audit crawl {WebsiteAuditCrawlId}. Skipping regeneration.", websiteAuditCrawl.Id);
            return new HintStatistics();
        }

        // The configuration starts as null and stays null if the request throws before assignment.
        // The CrawledLog overload of Generate accepts a nullable configuration and forwards it to
        // HintStatisticsQuery, so regeneration continues even without licensed configuration.
        var context = StaticServiceProvider.Common.LicenseClientContext;
        IWebsiteAuditorConfiguration? websiteAuditorConfiguration = null;

        try
        {
            // The request is built from the crawl's own URL, serialized settings, serialized
            // pre-audit results and stored version numbers, together with the subscription license
            // from the shared client context. The configuration that comes back therefore belongs
            // to this crawl's recorded settings.
            var request = new LicensedConfigurationRequest(context.SubscriptionLicense)
            {
                Url = websiteAuditCrawl.Url,
                Settings = websiteAuditCrawl.Settings.Serialize(),
                PreAudit = websiteAuditCrawl.PreAuditResults.Serialize(),
                VersionMajor = websiteAuditCrawl.VersionMajor,
                VersionMinor = websiteAuditCrawl.VersionMinor,
                VersionBuild = websiteAuditCrawl.VersionBuild
            };
            // The generic call asks the license client for a concrete WebsiteAuditorConfiguration.
            // Init then binds it to the crawl URL before anything else reads it.
            websiteAuditorConfiguration = context.LicenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
            websiteAuditorConfiguration.Init(websiteAuditCrawl.Url);
        }
        catch (Exception e)
        {
            // The exception is logged with both the crawl id and the audit id attached as context,
            // then swallowed. The catch block does not return, so control falls through to
            // Generate with whatever value the configuration variable holds at that point.
            logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id).ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId).Error(e, "Failed to fetch config for regenerating hint statistics");
        }

        // Generate hint statistics and HTML templates.
        return Generate(logger, crawledLog, mainDatabaseSession, processDatabaseSession, websiteAuditorConfiguration, websiteAuditCrawl, processUpdateMessage, updateProcessLogEvent, token);
    }

    /// <summary>
    /// This is the full generation path for a crawl. It builds the crawled log, copies the previous
    /// crawl's statistics onto this crawl, and refreshes URL resource triggered-hint counters in
    /// the process database. It then delegates to the CrawledLog overload. Unlike Regenerate, it
    /// checks neither the crawl status nor the crawl count. crawlStatistics is optional and passed
    /// straight through, so a null value reaches UpdateFromCrawlStatistics unchanged.
    /// </summary>
    public static HintStatistics Generate(ILogger logger,
        IMainDatabaseSession mainDatabaseSession,
        IProcessDatabaseSession processDatabaseSession,
        IWebsiteAuditorConfiguration? configuration,
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> processUpdateMessage,
        Action<string> updateProcessLogEvent,
        CancellationToken token,
        CrawlStatistics? crawlStatistics = null)
    {
        // Load required configuration.
        var config = StaticServiceProvider.Common.DalrotixConfig;
        // Built from the same factory inputs as in Regenerate, so the CrawledLog overload receives
        // an equivalent log whichever public entry point started the run.
        var crawlLogFactoryOptions = CrawledLogFactoryOptions.Create(websiteAuditCrawl, config.IsCloud);
        var crawledLog = CrawledLogFactory.Create(logger, crawlLogFactoryOptions, config);

        // Find the previous audit
        UpdatePreviousHintStatistics(logger, mainDatabaseSession, processDatabaseSession, websiteAuditCrawl);

        // Update URL resource triggered counters
        processDatabaseSession.ExecuteCommand(new UpdateUrlResourceTriggeredHintsCommand(websiteAuditCrawl, processUpdateMessage, token));

        // Both preparatory database steps above finish before this call. The statistics query in
        // the next overload therefore starts only after the previous statistics have been saved
        // and the resource triggered-hint command has run.
        return Generate(logger, crawledLog, mainDatabaseSession, processDatabaseSession, configuration,  websiteAuditCrawl, processUpdateMessage, updateProcessLogEvent, token, crawlStatistics);
    }

    /// <summary>
    /// This is the core pipeline shared by both entry points, and its steps run in a fixed order.
    /// Query the counts, merge crawl statistics, optionally override uncrawled URLs, and recompute
    /// totals. Then store the statistics, serialize and store the HTML templates, and clear caches.
    /// Finally attach the statistics to the crawl, find problems, save the crawl to both databases
    /// and validate. The object stored on the crawl is the one returned.
    /// </summary>
    public static HintStatistics Generate(ILogger logger, CrawledLog crawledLog,
        IMainDatabaseSession mainDatabaseSession,
        IProcessDatabaseSession processDatabaseSession,
        IWebsiteAuditorConfiguration? configuration,
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> processUpdateMessage,
        Action<string> updateProcessLogEvent,
        CancellationToken token,
        CrawlStatistics? crawlStatistics = null)
    {
        // Don't yield logs when handling frontend reports, there's no need to.
        // We only yield on initial generation and regenerate.
        var yieldLogs = true;

        // yieldLogs is fixed to true on this path and goes to HintStatisticsQuery together with
        // the configuration (possibly null), the logger, the token and the process log callback.
        // queryResults carries two things used further down: the HintStatistics object and the
        // HtmlTemplates list.
        logger.Information("Starting hint statistics generation for WebsiteAuditCrawl {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);

        // Run the query to gather statistics
        var queryResults = processDatabaseSession.Query(new HintStatisticsQuery(websiteAuditCrawl, configuration, logger, yieldLogs, token, updateProcessLogEvent));
        logger.Information("Hint statistics query completed.");

        // Populates the HintStatistics with crawl stats
        queryResults.UpdateFromCrawlStatistics(crawlStatistics);

        // The feature check depends on both the crawl and the host type. When the database cache
        // feature applies and the crawl has a crawled log, UncrawledUrls is replaced by that log's
        // Scheduled value. This overwrites whatever the query or the crawl statistics merge set
        // just before.
        var config = StaticServiceProvider.Common.DalrotixConfig;
        if (WebsiteAuditFeatures.Features(websiteAuditCrawl).CanUseDatabaseCache(config.IsCloud) && websiteAuditCrawl.CrawledLog != null)
        {
            logger.Information("Updating uncrawled URLs from crawled log.");
            queryResults.HintStatistics.UncrawledUrls = websiteAuditCrawl.CrawledLog.Scheduled;
        }

        // Build the hint totals
        UpdatesTotals(websiteAuditCrawl.Settings, queryResults.HintStatistics, websiteAuditCrawl.PerformanceInsightsEnabled);
        // Totals must be computed before this serialization. UpdatesTotals resets and refills the
        // passed and triggered counters on the same object, and the JSON taken here is what
        // InsertOrUpdateHintStatistics stores, so later changes to the object would not reach that
        // stored row.
        var hintStatisticsJson = queryResults.HintStatistics.Serialize();

        // Insert or update hint statistics
        processDatabaseSession.ExecuteCommand(new InsertOrUpdateHintStatistics(websiteAuditCrawl, hintStatisticsJson, processUpdateMessage, token));

        // Update HTML templates with serialized data
        logger.Information("Serializing and updating {Templates} HTML templates.", queryResults.HtmlTemplates.Count);
        // Each template is serialized in place before the update command below is built. The
        // command therefore receives templates whose serialized data already reflects this run,
        // and the count logged above equals the number of templates handed to it.
        foreach (var htmlTemplate in queryResults.HtmlTemplates)
        {
            htmlTemplate.Serialize();
        }

        // Update HTML templates.
        processDatabaseSession.ExecuteCommand(new UpdateHtmlTemplateHintStatisticsCommand(queryResults.HtmlTemplates));

        // Remove hints cache after regeneration.
        logger.Information("Deleting hint and historical data caches.");
        // The caches are cleared only after both the statistics and the templates have been
        // written, so nothing cached before this run survives it. The hint cache and the
        // historical data cache are keyed by the crawl passed in.
        HintsClient.DeleteCache(websiteAuditCrawl);

        // Remove the historical hint data cache.
        HistoricalHintDataCache.DeleteCache(websiteAuditCrawl);

        // Remove any saved query cache which might contain now stale data.
        if (processDatabaseSession is ProcessDatabaseSession session)
        {
            // Only the concrete ProcessDatabaseSession exposes DeleteSavedQueryCache. A session of
            // any other IProcessDatabaseSession type skips this step, so its saved query cache is
            // left as it is.
            session.DeleteSavedQueryCache();
        }
        
        // Update client with hint statistics.
        websiteAuditCrawl.HintStatistics = queryResults.HintStatistics;

        // By this point the crawl already holds the new statistics. The problem finder, built on
        // the same crawl, session and logger, therefore starts from this run's numbers, and
        // FindProblems is invoked with true as its argument.
        logger.Information("Starting problem discovery.");
        // Find problems and existance of specifc errors (eg insufficient hd).
        var problemFinder = new WebsiteAuditProblemFinder(processDatabaseSession, websiteAuditCrawl, logger);
        // Any errors or licensing issues found here sit on the crawl object, which is why
        // serialization and the two update commands follow rather than precede this call.
        problemFinder.FindProblems(true);

        // Serialize errors and licensing issues to DB.
        websiteAuditCrawl.Serialize();
        // The crawl is written to both the main and the process database. The two copies then
        // carry the same statistics, errors and licensing state.
        mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, excludeSerializeFiles: false, reauditingFailedUrls: false));
        // The same command shape, with serialized files included and no failed-URL reaudit, is
        // sent to the process database right after the main one. This one is not wrapped in a
        // commit check the way UpdatePreviousHintStatistics does it.
        processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, excludeSerializeFiles: false, reauditingFailedUrls: false));

        // Final validation check to ensure everything is working as expected.
        logger.Information("Validating HintStatistics Data");
        // Validation runs last, after every write, so it checks what was already stored. Its
        // outcome is only logged and it neither changes the returned statistics nor stops the
        // method.
        ValidateHintStatisticsData(logger, queryResults.HintStatistics, websiteAuditCrawl, processDatabaseSession);

        logger.Information("Hint statistics generation completed successfully.");

        // The caller receives the same statistics that were assigned to the crawl, serialized into
        // the statistics row and validated above.
        return queryResults.HintStatistics;
    }

    /// <summary>
    /// Copies the statistics of the crawl that GetPreviousWebsiteAuditCrawlQuery returns for this
    /// audit, excluding the current crawl id, onto the current crawl as both raw JSON and a
    /// deserialized object. It then saves the crawl to the main database and, only if that commit
    /// succeeds, to the process database. When no previous crawl exists, or it has no stored
    /// statistics, the crawl is still saved with the previous-statistics values it already carried.
    /// </summary>
    internal static void UpdatePreviousHintStatistics(ILogger logger, IMainDatabaseSession mainDatabaseSession, IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl)
    {
        try
        {
            // Find the comparison audit to get previous stats
            var comparisonAudit = mainDatabaseSession.Query(new GetPreviousWebsiteAuditCrawlQuery(websiteAuditCrawl.WebsiteAuditId, websiteAuditCrawl.Id));
            // An empty string counts the same as a missing value, so Deserialize is only ever
            // called on non-empty JSON and a null comparison audit is never dereferenced.
            if (comparisonAudit != null && !string.IsNullOrEmpty(comparisonAudit.SerializedHintStatistics))
            {
                // The raw string and the deserialized object are set from the same source in two
                // adjacent steps, so both fields describe the same previous crawl.
                websiteAuditCrawl.SerializedPreviousHintStatistics = comparisonAudit.SerializedHintStatistics;
                websiteAuditCrawl.PreviousHintStatistics = comparisonAudit.SerializedHintStatistics.Deserialize<HintStatistics>();
            }

            // Ensure any previous hint statistics are serialized to the websiteAuditCrawl object.
            websiteAuditCrawl.Serialize();

            // Update the current audit crawl object so the hint statistics counter isn't overwritten. 
            var main = mainDatabaseSession.TryExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
            // TryExecuteCommand reports whether the main update committed instead of throwing. If
            // it did not commit, the method returns without touching the process database, so on
            // this path the process copy is never updated ahead of the main one.
            if (!main.Committed)
            {
                return;
            }

            // Update the database with the latest hint statistics from the previous audit.
            processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, excludeSerializeFiles: false, reauditingFailedUrls: false));
        }
        catch (Exception e)
        {
            // Every failure, whether in the query, deserialization or either update, is logged
            // with the crawl id and swallowed. Generation continues with whatever
            // previous-statistics fields were set before the exception.
            logger.Error(e, "Error updating previous hint statistics for {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
        }
    }

    /// <summary>
    /// Runs HintStatisticsValidator only on cloud hosts and only when IndexableHtmlUrls is below
    /// 10,000. For example, a crawl with 9,999 indexable HTML URLs is validated and one with 10,000
    /// is not. Results are only logged: a warning summary plus one warning per failure when
    /// anything failed, or a single information line when all checks passed.
    /// </summary>
    private static void ValidateHintStatisticsData(ILogger logger, HintStatistics hintStatistics, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession processDatabaseSession)
    {
        var config = StaticServiceProvider.Common.DalrotixConfig;
        // Either condition alone skips validation. Non-cloud hosts return at once, and so do cloud
        // crawls with 10,000 or more indexable HTML URLs.
        if (!config.IsCloud || hintStatistics.IndexableHtmlUrls >= 10_000)
        {
            return;
        }

        var validator = new HintStatisticsValidator(websiteAuditCrawl, processDatabaseSession);
        // The validator receives the crawl and the process session, not the statistics object
        // directly. Whatever it compares comes from those two sources after the writes above.
        var results = validator.ValidateAll();
        if (results.TotalFailed > 0)
        {
            logger.Warning("Total Validated: {TotalValidated} Passed: {TotalPassed} Failed: {TotalFailed}",
                results.TotalValidated, results.TotalPassed, results.TotalFailed);
            foreach (var failure in results.FailedResults)
            {
                // A failure that carries an Error value is logged with its message appended. The
                // continue stops the same failure from also being logged by the plainer format
                // below.
                if (failure.Error != null)
                {
                    logger.Warning("Failed: {PropertyName} Expected: {ExpectedCount} Got: {ActualCount} ErrorMessage: {ErrorMessage}", failure.PropertyName, failure.ExpectedCount, failure.ActualCount, failure.Error);
                    continue;
                }
                logger.Warning("Failed: {PropertyName} Expected: {ExpectedCount} Got: {ActualCount}", failure.PropertyName, failure.ExpectedCount, failure.ActualCount);
            }
        }
        else
        {
            // The success line has no Failed field, because this branch is reached only when
            // TotalFailed is zero or less.
            logger.Information("Total Validated: {TotalValidated} Passed: {TotalPassed}", results.TotalValidated, results.TotalPassed);
        }
    }

    /// <summary>
    /// Fills each Coverage property listed here by dividing a hint count by the base count it
    /// belongs to, through Coverage. It also derives several NotIndexable counts for organic
    /// traffic hints. The base differs by group: successful HTML URLs, indexable or non-indexable
    /// HTML URLs, internal, external or resource URLs, hreflang candidates, sitemap or AMP URLs.
    /// Order matters only where a derived count is later read as a coverage input.
    /// </summary>
    public static void BuildCoverages(HintStatistics hintStatistics)
    {
        // Miscellaneous
        hintStatistics.InternalDisallowedUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalDisallowedUrls);

        // Front-end.
        hintStatistics.HeadElementContainsNoScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScript);
        // The noscript and invalid-head-element checks use InternalSuccessfulHtmlUrls as the base
        // for the plain, Indexable and NotIndexable variants alike. With 600 successful HTML URLs,
        // 30 affected pages give 5 whichever variant is measured.
        hintStatistics.HeadElementContainsNoScriptIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptIndexable);
        hintStatistics.HeadElementContainsNoScriptNotIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptNotIndexable);
        hintStatistics.HeadElementContainsNoScriptWithImageCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImage);
        hintStatistics.HeadElementContainsNoScriptWithImageIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImageIndexable);
        hintStatistics.HeadElementContainsNoScriptWithImageNotIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImageNotIndexable);
        hintStatistics.ContainsInvalidHeadElementsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElements);
        hintStatistics.ContainsInvalidHeadElementsIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElementsIndexable);
        hintStatistics.ContainsInvalidHeadElementsNotIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElementsNotIndexable);
        hintStatistics.NoContentUrlsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoContentUrls);
        // From NoContentUrls on, most page hints follow a three-way pattern. The plain count is
        // divided by InternalSuccessfulHtmlUrls, the NotIndexable count by NonIndexableHtmlUrls
        // and the Indexable count by IndexableHtmlUrls. Each variant is therefore a share of its
        // own population: 10 indexable hits among 200 indexable URLs give 5 even if 1,000
        // successful HTML URLs exist.
        hintStatistics.NoContentUrlsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoContentUrlsNotIndexable);
        hintStatistics.NoContentUrlsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoContentUrlsIndexable);
        hintStatistics.InvalidHtmlUrlsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.InvalidHtmlUrls);
        hintStatistics.InvalidHtmlUrlsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.InvalidHtmlUrlsNotIndexable);
        hintStatistics.InvalidHtmlUrlsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InvalidHtmlUrlsIndexable);
        // Base URL checks keep the three-way pattern, so a change to IndexableHtmlUrls or
        // NonIndexableHtmlUrls shifts only the matching variant's percentage, not the plain one.
        hintStatistics.BaseUrlMalformedOrEmptyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseUrlMalformedOrEmpty);
        hintStatistics.BaseUrlMalformedOrEmptyIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseUrlMalformedOrEmptyIndexable);
        hintStatistics.BaseUrlMalformedOrEmptyNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseUrlMalformedOrEmptyNotIndexable);
        hintStatistics.BaseFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseFoundMoreThanOnce);
        hintStatistics.BaseFoundMoreThanOnceIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceIndexable);
        hintStatistics.BaseFoundMoreThanOnceNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceNotIndexable);
        hintStatistics.BaseFoundMoreThanOnceAndDiffersCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffers);
        hintStatistics.BaseFoundMoreThanOnceAndDiffersIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffersIndexable);
        hintStatistics.BaseFoundMoreThanOnceAndDiffersNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffersNotIndexable);
        // H1 length checks use the same three bases. Since the denominators differ, the Indexable
        // and NotIndexable percentages need not add up to the plain percentage.
        hintStatistics.Header1TooLongCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1TooLong);
        hintStatistics.Header1TooLongIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1TooLongIndexable);
        hintStatistics.Header1TooLongNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1TooLongNotIndexable);
        hintStatistics.Header1TooShortCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1TooShort);
        hintStatistics.Header1TooShortIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1TooShortIndexable);
        hintStatistics.Header1TooShortNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1TooShortNotIndexable);
        // Title checks follow the same triple. With 1,000 successful HTML URLs, 800 of them
        // indexable and 200 not, 40 indexable and 20 non-indexable hits give 5 and 10, while the
        // plain count of 60 gives 6.
        hintStatistics.TitleTooLongCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleTooLong);
        hintStatistics.TitleTooLongIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleTooLongIndexable);
        hintStatistics.TitleTooLongNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleTooLongNotIndexable);
        hintStatistics.TitleTooShortCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleTooShort);
        hintStatistics.TitleTooShortIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleTooShortIndexable);
        hintStatistics.TitleTooShortNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleTooShortNotIndexable);
        // A title that is missing and one that is empty are separate counts, each with its own
        // three percentages, so one page appears in only the count that the query assigned it to.
        hintStatistics.TitleMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleMissing);
        hintStatistics.TitleMissingIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleMissingIndexable);
        hintStatistics.TitleMissingNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleMissingNotIndexable);
        hintStatistics.TitleEmptyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleEmpty);
        hintStatistics.TitleEmptyIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleEmptyIndexable);
        hintStatistics.TitleEmptyNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleEmptyNotIndexable);
        hintStatistics.TitleMetaDescriptionDuplicatedCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicated);
        hintStatistics.TitleMetaDescriptionDuplicatedIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicatedIndexable);
        hintStatistics.TitleMetaDescriptionDuplicatedNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicatedNotIndexable);
        hintStatistics.TitleFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleFoundMoreThanOnce);
        hintStatistics.TitleFoundMoreThanOnceIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleFoundMoreThanOnceIndexable);
        hintStatistics.TitleFoundMoreThanOnceNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleFoundMoreThanOnceNotIndexable);
        // H1 missing, empty and repeated checks use the same three bases as the title checks
        // above.
        hintStatistics.Header1MissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1Missing);
        hintStatistics.Header1MissingIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1MissingIndexable);
        hintStatistics.Header1MissingNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1MissingNotIndexable);
        hintStatistics.Header1EmptyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1Empty);
        hintStatistics.Header1EmptyIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1EmptyIndexable);
        hintStatistics.Header1EmptyNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1EmptyNotIndexable);
        hintStatistics.Header1FoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1FoundMoreThanOnce);
        hintStatistics.Header1FoundMoreThanOnceIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1FoundMoreThanOnceIndexable);
        hintStatistics.Header1FoundMoreThanOnceNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1FoundMoreThanOnceNotIndexable);
        // Meta description checks follow the same three-way pattern; each of the six meta
        // description hint kinds gets its own three coverages.
        hintStatistics.MetaDescriptionFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnce);
        hintStatistics.MetaDescriptionFoundMoreThanOnceIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnceIndexable);
        hintStatistics.MetaDescriptionFoundMoreThanOnceNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnceNotIndexable);
        hintStatistics.MetaDescriptionMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionMissing);
        hintStatistics.MetaDescriptionMissingIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionMissingIndexable);
        hintStatistics.MetaDescriptionMissingNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionMissingNotIndexable);
        hintStatistics.MetaDescriptionEmptyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionEmpty);
        hintStatistics.MetaDescriptionEmptyIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionEmptyIndexable);
        hintStatistics.MetaDescriptionEmptyNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionEmptyNotIndexable);
        hintStatistics.MetaDescriptionTooLongCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionTooLong);
        hintStatistics.MetaDescriptionTooLongIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionTooLongIndexable);
        hintStatistics.MetaDescriptionTooLongNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionTooLongNotIndexable);
        hintStatistics.MetaDescriptionTooShortCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionTooShort);
        hintStatistics.MetaDescriptionTooShortIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionTooShortIndexable);
        hintStatistics.MetaDescriptionTooShortNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionTooShortNotIndexable);
        // This one is counted per image element rather than per page. ImagesMissingAltText is
        // divided by TotalImagesElements, so 40 of 800 image elements give 5, while the lines that
        // follow return to page-level bases.
        hintStatistics.ImagesMissingAltTextCoverage = Coverage(hintStatistics.TotalImagesElements, hintStatistics.ImagesMissingAltText);
        hintStatistics.UrlsWithImagesWithoutAltTextCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltText);
        hintStatistics.UrlsWithImagesWithoutAltTextIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltTextIndexable);
        hintStatistics.UrlsWithImagesWithoutAltTextNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltTextNotIndexable);
        // Form, analytics snippet, soft 404 phrase, placeholder text and out-of-head checks use
        // the standard page triple again.
        hintStatistics.ContainsFormWithGetMethodCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsFormWithGetMethod);
        hintStatistics.ContainsFormWithGetMethodIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.ContainsFormWithGetMethodIndexable);
        hintStatistics.ContainsFormWithGetMethodNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.ContainsFormWithGetMethodNotIndexable);
        hintStatistics.HasMoreThanOneGoogleAnalyticsCodeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCode);
        hintStatistics.HasMoreThanOneGoogleAnalyticsCodeIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCodeIndexable);
        hintStatistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexable);
        hintStatistics.HasMoreThanOneGoogleTagManagerCodeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCode);
        hintStatistics.HasMoreThanOneGoogleTagManagerCodeIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCodeIndexable);
        hintStatistics.HasMoreThanOneGoogleTagManagerCodeNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCodeNotIndexable);
        hintStatistics.NoGoogleAnalyticsCodeFoundCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFound);
        hintStatistics.NoGoogleAnalyticsCodeFoundIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFoundIndexable);
        hintStatistics.NoGoogleAnalyticsCodeFoundNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFoundNotIndexable);
        hintStatistics.NoGoogleTagManagerCodeFoundCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFound);
        hintStatistics.NoGoogleTagManagerCodeFoundIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFoundIndexable);
        hintStatistics.NoGoogleTagManagerCodeFoundNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFoundNotIndexable);
        hintStatistics.UrlsWithSoft404PhraseInContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithSoft404PhraseInContent);
        hintStatistics.UrlsWithSoft404PhraseInContentIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithSoft404PhraseInContentIndexable);
        hintStatistics.UrlsWithSoft404PhraseInContentNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithSoft404PhraseInContentNotIndexable);
        hintStatistics.UrlsWithLoremIpsumCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithLoremIpsum);
        hintStatistics.UrlsWithLoremIpsumIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithLoremIpsumIndexable);
        hintStatistics.UrlsWithLoremIpsumNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithLoremIpsumNotIndexable);
        hintStatistics.TitleOutsideOfHeadCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleOutsideOfHead);
        hintStatistics.TitleOutsideOfHeadIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleOutsideOfHeadIndexable);
        hintStatistics.TitleOutsideOfHeadNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleOutsideOfHeadNotIndexable);
        hintStatistics.MetaDescriptionOutsideOfHeadCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionOutsideOfHead);
        hintStatistics.MetaDescriptionOutsideOfHeadIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionOutsideOfHeadIndexable);
        hintStatistics.MetaDescriptionOutsideOfHeadNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionOutsideOfHeadNotIndexable);
        // The JavaScript link and content checks and the response-versus-rendered HTML checks have
        // no Indexable or NotIndexable variants here. Each is a share of
        // InternalSuccessfulHtmlUrls.
        hintStatistics.UrlsWithJavaScriptlinksCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithJavaScriptlinks);
        hintStatistics.UrlsWithJavaScriptContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithJavaScriptContent);
        hintStatistics.UrlsWithNoindexOnlyInResponseHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithNoindexOnlyInResponseHtml);
        hintStatistics.UrlsWithNofollowOnlyInResponseHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithNofollowOnlyInResponseHtml);
        hintStatistics.UrlsWithCanonicalOnlyInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithCanonicalOnlyInRenderedHtml);
        hintStatistics.UrlsWithResponseRenderedCanonicalMismatchCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithResponseRenderedCanonicalMismatch);
        hintStatistics.UrlsWithPageTitleOnlyInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithPageTitleOnlyInRenderedHtml);
        hintStatistics.UrlsWithPageTitleUpdatedInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithPageTitleUpdatedInRenderedHtml);
        hintStatistics.UrlsWithMetaDescriptionOnlyInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithMetaDescriptionOnlyInRenderedHtml);
        hintStatistics.UrlsWithMetaDescriptionUpdatedInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithMetaDescriptionUpdatedInRenderedHtml);
        hintStatistics.UrlsWithH1OnlyInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithH1OnlyInRenderedHtml);
        hintStatistics.UrlsWithH1UpdatedInRenderedHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithH1UpdatedInRenderedHtml);
        // From here through UrlsWithHreflangAnnotations, every hreflang coverage uses
        // PossibleHreflangUrls as its base. A crawl with no such candidates gets 0 for all of them
        // through the zero-total guard in Coverage.
        hintStatistics.HreflangUrlMissingCanonicalCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HreflangUrlMissingCanonical);
        hintStatistics.HreflangUrlMissingCanonicalCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HreflangUrlMissingCanonical);
        hintStatistics.MixedXDefaultAndHreflangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MixedXDefaultAndHreflang);
        hintStatistics.HasDisallowedOutgoingHreflangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasDisallowedOutgoingHreflang);
        hintStatistics.HasCanonicalOutgoingHreflangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasCanonicalOutgoingHreflang);
        hintStatistics.HasNoindexedOutgoingHreflangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasNoindexedOutgoingHreflang);
        hintStatistics.UrlsMissingHtmlLangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsMissingHtmlLang);
        hintStatistics.UrlsWithInvalidHtmlLangCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithInvalidHtmlLang);
        hintStatistics.UrlsMissingHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsMissingHreflangAnnotations);
        hintStatistics.MissingSelfReferenceHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MissingSelfReferenceHreflangAnnotations);
        hintStatistics.OutgoingBrokenHreflangUrlsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.OutgoingBrokenHreflangUrls);
        hintStatistics.OutgoingRedirectHreflangUrlsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.OutgoingRedirectHreflangUrls);
        hintStatistics.UrlsWithRelativeHreflangUrlsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithRelativeHreflangUrls);
        hintStatistics.UrlsWithDuplicateIncomingHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithDuplicateIncomingHreflangAnnotations);
        hintStatistics.UrlsWithDuplicateOutgoingHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithDuplicateOutgoingHreflangAnnotations);
        hintStatistics.ContainsDuplicateOutgoingHreflangUrlsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.ContainsDuplicateOutgoingHreflangUrls);
        hintStatistics.InvalidIncomingHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.InvalidIncomingHreflangAnnotations);
        hintStatistics.InvalidOutgoingHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.InvalidOutgoingHreflangAnnotations);
        hintStatistics.MissingReciprocalHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MissingReciprocalHreflangAnnotations);
        hintStatistics.CanonicalizedUrlsWithHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.CanonicalizedUrlsWithHreflangAnnotations);
        hintStatistics.NoindexedUrlsWithHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.NoindexedUrlsWithHreflangAnnotations);
        hintStatistics.DisallowedUrlsWithHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.DisallowedUrlsWithHreflangAnnotations);
        // Language mismatch and missing language checks are also measured against hreflang
        // candidates, not against all HTML pages.
        hintStatistics.UrlsWithHreflangHtmlLanguageMismatchsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangHtmlLanguageMismatchs);
        hintStatistics.UrlsWithHreflangMissingHtmlLanguageCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangMissingHtmlLanguage);
        hintStatistics.UrlsWithMultipleHreflangTypesCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithMultipleHreflangTypes);
        hintStatistics.UrlHasMultipleSelfReferencesHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlHasMultipleSelfReferencesHreflangAnnotations);
        hintStatistics.UrlsWithHttpHeaderHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHttpHeaderHreflangAnnotations);
        hintStatistics.UrlsWithHttpXmlSitemapHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHttpXmlSitemapHreflangAnnotations);
        hintStatistics.UrlsContainingUnsupportedHreflangTagsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsContainingUnsupportedHreflangTags);
        hintStatistics.UrlsXDefaultHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsXDefaultHreflangAnnotations);
        hintStatistics.UrlsWithHreflangAnnotationsCoverage = Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangAnnotations);

        // JS coverage
        hintStatistics.HasJavaScriptErrorsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasJavaScriptErrors);
        // JavaScript errors and console messages are page-level shares of
        // InternalSuccessfulHtmlUrls.
        hintStatistics.HasConsoleMessagesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasConsoleMessages);

        // Mobile.
        hintStatistics.FontSizeTooSmallCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FontSizeTooSmall);
        // Every mobile check in this group (small fonts, DOM width, depth and total nodes, small
        // tap targets, content that does not scale) is a share of InternalSuccessfulHtmlUrls.
        hintStatistics.DomExceedsMaximumNodeWidthCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumNodeWidth);
        hintStatistics.DomExceedsMaximumNodeDepthCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumNodeDepth);
        hintStatistics.DomExceedsMaximumTotalNodesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumTotalNodes);
        hintStatistics.TapTargetsTooSmallCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TapTargetsTooSmall);
        hintStatistics.ContentDoesNotScaleToDeviceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContentDoesNotScaleToDevice);

        // Performance.
        hintStatistics.HtmlResponseDoesNotContainContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlResponseDoesNotContainContent);
        // Page-level performance and viewport checks use InternalSuccessfulHtmlUrls. Further down
        // the base switches to resource counts: images over ResourceImagesUrls, scripts over
        // ResourceJavaScriptUrls, stylesheets over ResourceCssUrls and everything else over
        // ResourceUrls.
        hintStatistics.HtmlSizeTooBigCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlSizeTooBig);
        hintStatistics.SlowServerResponseTimeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.SlowServerResponseTime);
        hintStatistics.HasViewportMinimumScaleSetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportMinimumScaleSet);
        hintStatistics.HasViewportMaximumScaleSetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportMaximumScaleSet);
        hintStatistics.HasViewportUserScalableSetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportUserScalableSet);
        hintStatistics.HasViewportInitialScaleSetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportInitialScaleSet);
        hintStatistics.HasViewportInitialScaleMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportInitialScaleMissing);
        hintStatistics.HasViewportWidthErrorSetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportWidthErrorSet);
        hintStatistics.HasViewportWidthMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportWidthMissing);
        hintStatistics.MultipleViewportsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MultipleViewports);
        hintStatistics.MissingViewportCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingViewport);
        // Here the base switches from pages to resources. For example, 12 oversized images among
        // 300 image resources give 4.
        hintStatistics.ImageSizeTooBigCoverage = Coverage(hintStatistics.ResourceImagesUrls, hintStatistics.ImageSizeTooBig);
        hintStatistics.StaticContentResourcesCacheControlPrivateHeadersCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.StaticContentResourcesCacheControlPrivateHeaders);
        hintStatistics.PageResourceRedirectsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.PageResourceRedirects);
        // Minification is measured per resource type, so 5 unminified scripts among 50 script
        // resources give 10, regardless of how many pages load them.
        hintStatistics.JsNotMinifiedCoverage = Coverage(hintStatistics.ResourceJavaScriptUrls, hintStatistics.JsNotMinified);
        hintStatistics.CssNotMinifiedCoverage = Coverage(hintStatistics.ResourceCssUrls, hintStatistics.CssNotMinified);
        hintStatistics.PrintStyleSheetsCoverage = Coverage(hintStatistics.ResourceCssUrls, hintStatistics.PrintStyleSheets);
        hintStatistics.UnoptimizedImagesCoverage = Coverage(hintStatistics.ResourceImagesUrls, hintStatistics.UnoptimizedImages);
        hintStatistics.UnsupportedBrowserPluginsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.UnsupportedBrowserPlugins);
        hintStatistics.ResourcesConnectionClosedCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourcesConnectionClosed);
        hintStatistics.LargeStyleSheetCoverage = Coverage(hintStatistics.ResourceCssUrls, hintStatistics.LargeStyleSheet);

        // Redirects.
        hintStatistics.ResourceRedirectedUrlsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectedUrls);
        // Resource redirect checks are shares of ResourceUrls, internal redirect checks of
        // InternalUrls and external ones of ExternalUrls. A redirect count is never divided by a
        // population of another kind.
        hintStatistics.ResourceRedirectLoopUrlsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectLoopUrls);
        hintStatistics.ResourceRedirectPingPongUrlsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectPingPongUrls);
        hintStatistics.ResourceBrokenRedirectUrlsCoverage = Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceBrokenRedirectUrls);
        hintStatistics.InternalRedirectPingPongUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectPingPongUrls);
        hintStatistics.MetaRefreshRedirectUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.MetaRefreshRedirectUrls);
        hintStatistics.InternalBrokenRedirectUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenRedirectUrls);
        hintStatistics.InternalRedirectLoopUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectLoopUrls);
        hintStatistics.InternalRedirectedUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectedUrls);
        // External redirect checks, including the host-changed count, divide by ExternalUrls. A
        // crawl with no external URLs yields 0 for all four of them.
        hintStatistics.ExternalRedirectLoopUrlsCoverage = Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectLoopUrls);
        hintStatistics.ExternalRedirectHostChangedUrlsCoverage = Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectHostChangedUrls);
        hintStatistics.ExternalBrokenRedirectUrlsCoverage = Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalBrokenRedirectUrls);
        hintStatistics.ExternalRedirectedUrlsCoverage = Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectedUrls);
        // Trailing-slash and case-normalisation redirects are internal-only checks, measured
        // against InternalUrls.
        hintStatistics.RedirectTrailingSlashMistmatchCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.RedirectTrailingSlashMistmatch);
        hintStatistics.RedirectCaseNormalisationCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.RedirectCaseNormalisation);

        // Internal URLs.
        hintStatistics.InternalQueryStringContainsPaginatedParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParameters);
        // Unlike the page hints above, every query-string and URL-character variant in this group,
        // Indexable and NotIndexable included, uses InternalUrls as its base. With 2,000 internal
        // URLs, 100 paginated-parameter URLs of which 70 are indexable give 5, 3.5 and 1.5. When
        // the counts split exactly, the two variants add up to the plain value.
        hintStatistics.InternalQueryStringContainsPaginatedParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParametersIndexable);
        hintStatistics.InternalQueryStringContainsPaginatedParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParametersNotIndexable);
        hintStatistics.InternalQueryStringContainsSearchParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParameters);
        hintStatistics.InternalQueryStringContainsSearchParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParametersIndexable);
        hintStatistics.InternalQueryStringContainsSearchParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParametersNotIndexable);
        hintStatistics.InternalQueryStringContainsSortedParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParameters);
        hintStatistics.InternalQueryStringContainsSortedParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParametersIndexable);
        hintStatistics.InternalQueryStringContainsSortedParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParametersNotIndexable);
        hintStatistics.InternalQueryStringExceedsThreeKeysCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeys);
        hintStatistics.InternalQueryStringExceedsThreeKeysIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeysIndexable);
        hintStatistics.InternalQueryStringExceedsThreeKeysNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeysNotIndexable);
        hintStatistics.InternalQueryStringContainsQuestionMarkCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMark);
        hintStatistics.InternalQueryStringContainsQuestionMarkIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMarkIndexable);
        hintStatistics.InternalQueryStringContainsQuestionMarkNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMarkNotIndexable);
        hintStatistics.InternalQueryStringContainRepetitiveParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParameters);
        hintStatistics.InternalQueryStringContainRepetitiveParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParametersIndexable);
        hintStatistics.InternalQueryStringContainRepetitiveParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParametersNotIndexable);
        hintStatistics.InternalUrlContainSpaceCharactersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharacters);
        hintStatistics.InternalUrlContainSpaceCharactersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharactersIndexable);
        hintStatistics.InternalUrlContainSpaceCharactersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharactersNotIndexable);
        hintStatistics.InternalUrlContainNonLowerCaseCharactersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharacters);
        hintStatistics.InternalUrlContainNonLowerCaseCharactersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharactersIndexable);
        hintStatistics.InternalUrlContainNonLowerCaseCharactersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharactersNotIndexable);
        hintStatistics.InternalUrlContainNonAsciiCharactersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharacters);
        hintStatistics.InternalUrlContainNonAsciiCharactersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharactersIndexable);
        hintStatistics.InternalUrlContainNonAsciiCharactersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharactersNotIndexable);
        // Repetitive path elements use IndexableHtmlUrls as the base for all three variants, not
        // InternalUrls as in the lines just above.
        hintStatistics.InternalUrlPathContainRepetitiveElementsCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElements);
        hintStatistics.InternalUrlPathContainRepetitiveElementsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElementsIndexable);
        hintStatistics.InternalUrlPathContainRepetitiveElementsNotIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElementsNotIndexable);
        // Broken internal URLs and the session-id and tracking-parameter groups below also divide
        // every variant by InternalUrls.
        hintStatistics.InternalBrokenUrlsNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsNotIndexable);
        hintStatistics.InternalBrokenUrlsIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsIndexable);
        hintStatistics.InternalBrokenUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrls);
        hintStatistics.InternalBrokenUrlsNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsNotIndexable);
        hintStatistics.InternalBrokenUrlsIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsIndexable);
        hintStatistics.InternalBrokenUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrls);
        hintStatistics.InternalQueryStringContainsSessionIdParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSessionIdParametersNotIndexable);
        hintStatistics.InternalQueryStringContainsSessionIdParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSessionIdParametersIndexable);
        hintStatistics.InternalQueryStringContainsSessionIdParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSessionIdParameters);
        hintStatistics.InternalQueryStringContainsTrackingParametersNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsTrackingParametersNotIndexable);
        hintStatistics.InternalQueryStringContainsTrackingParametersIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsTrackingParametersIndexable);
        hintStatistics.InternalQueryStringContainsTrackingParametersCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsTrackingParameters);

        // Links.
        var totalLinks = hintStatistics.ExternalLinks + hintStatistics.InternalLinks;
        // totalLinks adds the external and internal link counts, so AllBrokenLinks is a share of
        // all links found. For example, 900 internal and 100 external links with 25 broken give
        // 2.5.
        hintStatistics.AllBrokenLinksCoverage = Coverage(totalLinks, hintStatistics.AllBrokenLinks);
        // Double-slash paths divide all three variants by IndexableHtmlUrls.
        hintStatistics.InternalUrlPathContainDoubleSlashIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlashIndexable);
        hintStatistics.InternalUrlPathContainDoubleSlashNotIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlashNotIndexable);
        hintStatistics.InternalUrlPathContainDoubleSlashCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlash);
        // Mixed protocols divide all three variants by InternalSuccessfulUrls, a base that is not
        // limited to HTML pages.
        hintStatistics.UrlsWithMixedProtocolsIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.UrlsWithMixedProtocolsIndexable);
        hintStatistics.UrlsWithMixedProtocolsNotIndexableCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.UrlsWithMixedProtocolsNotIndexable);
        hintStatistics.UrlsWithMixedProtocolsCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.UrlsWithMixedProtocols);
        // HTTP URL coverages divide all three variants by InternalHtmlUrls, and the orphaned URL
        // coverages below divide all three by InternalUrls.
        hintStatistics.HttpUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrls);
        hintStatistics.HttpUrlsIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrlsIndexable);
        hintStatistics.HttpUrlsNotIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrlsNotIndexable);
        hintStatistics.OrphanedUrlsCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.OrphanedUrls);
        hintStatistics.OrphanedUrlsIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.OrphanedUrlsIndexable);
        hintStatistics.OrphanedUrlsNotIndexableCoverage = Coverage(hintStatistics.InternalUrls, hintStatistics.OrphanedUrlsNotIndexable);
        // Nofollowed incoming links use InternalHtmlUrls as the base for all three variants.
        hintStatistics.UrlsWithNofollowedIncomingLinksCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinks);
        hintStatistics.UrlsWithNofollowedIncomingLinksIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinksIndexable);
        hintStatistics.UrlsWithNofollowedIncomingLinksNotIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinksNotIndexable);
        // From here most link hints use InternalHtmlUrls for the plain count, IndexableHtmlUrls
        // for Indexable and NonIndexableHtmlUrls for NotIndexable. The lines that link to noindex,
        // disallowed, canonicalized or redirecting targets have only the plain coverage.
        hintStatistics.UrlsWithNoOutgoingLinksCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinks);
        hintStatistics.UrlsWithNoOutgoingLinksIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinksIndexable);
        hintStatistics.UrlsWithNoOutgoingLinksNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinksNotIndexable);
        hintStatistics.UrlsWithOnlyOneFollowedLinkCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLink);
        hintStatistics.UrlsWithOnlyOneFollowedLinkIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLinkIndexable);
        hintStatistics.UrlsWithOnlyOneFollowedLinkNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLinkNotIndexable);
        hintStatistics.UrlsLinkingToNoindexAndNofollowUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToNoindexAndNofollowUrls);
        hintStatistics.UrlsLinkingToDisallowedUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToDisallowedUrls);
        hintStatistics.UrlsLinkingToCanonicalizedUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToCanonicalizedUrls);
        hintStatistics.UrlsLinkingToRedirectingUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToRedirectingUrls);
        // Pages linked only from pages that pass no PageRank follow the three-base pattern, so
        // with 800 indexable pages, 16 indexable hits give 2.
        hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank);
        hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable);
        hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable);
        hintStatistics.LinksAreMixOfFollowAndNofollowCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollow);
        hintStatistics.LinksAreMixOfFollowAndNofollowIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollowIndexable);
        hintStatistics.LinksAreMixOfFollowAndNofollowNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollowNotIndexable);
        hintStatistics.HasAnchorWithUrlInOnclickAttributeCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttribute);
        hintStatistics.HasAnchorWithUrlInOnclickAttributeIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttributeIndexable);
        hintStatistics.HasAnchorWithUrlInOnclickAttributeNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttributeNotIndexable);
        hintStatistics.HasAnchorWithMalformedHrefCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithMalformedHref);
        hintStatistics.HasAnchorWithMalformedHrefIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithMalformedHrefIndexable);
        hintStatistics.HasAnchorWithMalformedHrefNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithMalformedHrefNotIndexable);
        hintStatistics.HasAnchorWithNoTextCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithNoText);
        hintStatistics.HasAnchorWithNoTextIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithNoTextIndexable);
        hintStatistics.HasAnchorWithNoTextNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithNoTextNotIndexable);
        hintStatistics.HasAnchorWithNonDescriptiveTextCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveText);
        hintStatistics.HasAnchorWithNonDescriptiveTextIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveTextIndexable);
        hintStatistics.HasAnchorWithNonDescriptiveTextNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveTextNotIndexable);
        hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveText);
        hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexable);
        hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable);
        hintStatistics.HasImageAnchorWithNoAltTextCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasImageAnchorWithNoAltText);
        hintStatistics.HasImageAnchorWithNoAltTextIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasImageAnchorWithNoAltTextIndexable);
        hintStatistics.HasImageAnchorWithNoAltTextNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasImageAnchorWithNoAltTextNotIndexable);
        hintStatistics.HasAnchorWithEmptyHrefCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithEmptyHref);
        hintStatistics.HasAnchorWithEmptyHrefIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithEmptyHrefIndexable);
        hintStatistics.HasAnchorWithEmptyHrefNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithEmptyHrefNotIndexable);
        hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharacters);
        hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable);
        hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable);
        // Links with credentials in the URL are the exception in this block: all three variants
        // divide by InternalHtmlUrls.
        hintStatistics.HasLinkWithUsernameAndPasswordInUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrl);
        hintStatistics.HasLinkWithUsernameAndPasswordInUrlIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrlIndexable);
        hintStatistics.HasLinkWithUsernameAndPasswordInUrlNotIndexableCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrlNotIndexable);
        // Broken on-page bookmarks have only a plain coverage over InternalHtmlUrls.
        hintStatistics.UrlsWithBrokenOnPageBookmarksCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithBrokenOnPageBookmarks);
        hintStatistics.HasLinkPointToNoHttpProtocolCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocol);
        hintStatistics.HasLinkPointToNoHttpProtocolIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocolIndexable);
        hintStatistics.HasLinkPointToNoHttpProtocolNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocolNotIndexable);
        hintStatistics.HasAnchorReferencingLocalHostCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorReferencingLocalHost);
        hintStatistics.HasAnchorReferencingLocalHostIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorReferencingLocalHostIndexable);
        hintStatistics.HasAnchorReferencingLocalHostNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorReferencingLocalHostNotIndexable);
        hintStatistics.HasAnchorReferencingFilePathCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorReferencingFilePath);
        hintStatistics.HasAnchorReferencingFilePathIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorReferencingFilePathIndexable);
        hintStatistics.HasAnchorReferencingFilePathNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorReferencingFilePathNotIndexable);
        // Links from HTTPS pages to HTTP pages and the orphaned canonical and next/prev checks
        // return to the three-base pattern.
        hintStatistics.HttpsUrlLinkingToHttpUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrl);
        hintStatistics.HttpsUrlLinkingToHttpUrlIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrlIndexable);
        hintStatistics.HttpsUrlLinkingToHttpUrlNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrlNotIndexable);
        hintStatistics.OrphanedCanonicalUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedCanonicalUrl);
        hintStatistics.OrphanedCanonicalUrlIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OrphanedCanonicalUrlIndexable);
        hintStatistics.OrphanedCanonicalUrlNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.OrphanedCanonicalUrlNotIndexable);
        hintStatistics.OrphanedNextPrevUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedNextPrevUrl);
        hintStatistics.OrphanedNextPrevUrlIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OrphanedNextPrevUrlIndexable);
        hintStatistics.OrphanedNextPrevUrlNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.OrphanedNextPrevUrlNotIndexable);

        // General.
        hintStatistics.DisallowedStyleSheetsCoverage = Coverage(hintStatistics.InternalCssUrls, hintStatistics.DisallowedStyleSheets);
        // Disallowed resources are shares of internal URLs of the same type: stylesheets of
        // InternalCssUrls, scripts of InternalJavaScriptUrls and images of InternalImagesUrls.
        hintStatistics.DisallowedJavascriptFilesCoverage = Coverage(hintStatistics.InternalJavaScriptUrls, hintStatistics.DisallowedJavascriptFiles);
        hintStatistics.DisallowedImagesCoverage = Coverage(hintStatistics.InternalImagesUrls, hintStatistics.DisallowedImages);
        // The file-size-limit check is measured only against indexable HTML pages.
        hintStatistics.InternalHtmlExceedsGoogleFileSizeLimitCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalHtmlExceedsGoogleFileSizeLimit);
        // Robots directive checks from here use InternalHtmlUrls as the base, and each has only a
        // plain coverage.
        hintStatistics.NofollowFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundMoreThanOnce);
        hintStatistics.NofollowFoundInMetaAndHttpHeaderCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundInMetaAndHttpHeader);
        hintStatistics.NofollowFoundInMetaAndHttpHeaderDiffersCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundInMetaAndHttpHeaderDiffers);
        hintStatistics.RobotsMetaInBodyCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.RobotsMetaInBody);
        hintStatistics.NoindexFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexFoundMoreThanOnce);
        hintStatistics.NoindexFoundInMetaAndHttpHeaderCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexFoundInMetaAndHttpHeader);
        hintStatistics.NoindexFoundInMetaAndHttpHeaderDiffersCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexFoundInMetaAndHttpHeaderDiffers);
        // Uncompressed text resources are divided by TextContentResourceUrls, the count of
        // text-type resources, not by all resources.
        hintStatistics.TextContentResourcesNotCompressedCoverage = Coverage(hintStatistics.TextContentResourceUrls, hintStatistics.TextContentResourcesNotCompressed);
        // Every canonical check in this run, through the superfluous-attributes check, divides by
        // InternalHtmlUrls.
        hintStatistics.CanonicalPointsToInternalUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToInternalUrl);
        hintStatistics.CanonicalPointsToExternalUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToExternalUrl);
        hintStatistics.CanonicalIsRelativeUrlCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalIsRelativeUrl);
        hintStatistics.CanonicalPointsToHomepageCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHomepage);
        hintStatistics.CanonicalIsMalformedOrEmptyCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalIsMalformedOrEmpty);
        hintStatistics.CanonicalPointsToHTTPCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHTTP);
        hintStatistics.CanonicalPointsToHTTPSCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHTTPS);
        hintStatistics.CanonicalOutsideOfHeadCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalOutsideOfHead);
        hintStatistics.CanonicalFoundMoreThanOnceCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalFoundMoreThanOnce);
        hintStatistics.CanonicalFoundMoreThanOnceAndDiffersCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalFoundMoreThanOnceAndDiffers);
        hintStatistics.CanonicalLinkAndHttpHeaderFoundCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLinkAndHttpHeaderFound);
        hintStatistics.CanonicalLinkAndHttpHeaderFoundDiffersCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLinkAndHttpHeaderFoundDiffers);
        hintStatistics.CanonicalLoopUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLoopUrls);
        hintStatistics.CanonicalPointsToCanonicalUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToCanonicalUrls);
        hintStatistics.CanonicalPointsToDisallowedUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToDisallowedUrls);
        hintStatistics.CanonicalPointsToNoindexUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToNoindexUrls);
        hintStatistics.CanonicalPointsToErrorUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToErrorUrls);
        hintStatistics.CanonicalPointsToNotFoundUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToNotFoundUrls);
        hintStatistics.CanonicalPointsToRedirectUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToRedirectUrls);
        hintStatistics.CanonicalOnlyFoundInRenderedDomCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalOnlyFoundInRenderedDom);
        hintStatistics.ResponseAndRenderedCanonicalDifferCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.ResponseAndRenderedCanonicalDiffer);
        hintStatistics.CanonicalizedNoindexNofollowUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalizedNoindexNofollowUrls);
        hintStatistics.NoindexNofollowUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexNofollowUrls);
        hintStatistics.CanonicalLinkHasInvalidAttributesCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLinkHasInvalidAttributes);
        hintStatistics.CanonicalHasSuperfluousAttributesCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalHasSuperfluousAttributes);
        // The snippet, cache, archive, preview, translate, image-index and expiry directive checks
        // all divide by InternalHtmlUrls.
        hintStatistics.ContainsDataNosnippetCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.ContainsDataNosnippet);
        hintStatistics.UrlsWithNoCacheCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoCache);
        hintStatistics.UrlsWithNoArchiveCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoArchive);
        hintStatistics.UrlsWithNoSitelinksSearchBoxCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoSitelinksSearchBox);
        hintStatistics.UrlsWithNoSnippetCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoSnippet);
        hintStatistics.UrlsWithIndexIfEmbeddedCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithIndexIfEmbedded);
        hintStatistics.UrlsWithMaxSnippetCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithMaxSnippet);
        hintStatistics.UrlsWithMaxImagePreviewCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithMaxImagePreview);
        hintStatistics.UrlsWithMaxVideoPreviewCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithMaxVideoPreview);
        hintStatistics.UrlsWithNoTranslateCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoTranslate);
        hintStatistics.UrlsWithNoImageIndexCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoImageIndex);
        hintStatistics.UrlsWithUnavailableAfterCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithUnavailableAfter);
        hintStatistics.NofollowUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowUrls);
        // Here a base count is itself the measured value: the share of internal HTML URLs that are
        // not indexable, so 200 of 1,000 give 20. NoindexHtmlUrls uses the same base.
        hintStatistics.NonIndexableHtmlUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NonIndexableHtmlUrls);
        hintStatistics.NoindexHtmlUrlsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexHtmlUrls);
        // The found-via counts and the isolated-link count describe how pages were discovered,
        // each as a share of InternalHtmlUrls.
        hintStatistics.FoundViaRedirectCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.FoundViaRedirect);
        hintStatistics.FoundViaCanonicalCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.FoundViaCanonical);
        hintStatistics.FoundViaAlternateCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.FoundViaAlternate);
        hintStatistics.FoundViaNoindexFollowCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.FoundViaNoindexFollow);
        hintStatistics.FoundViaIframeCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.FoundViaIframe);
        hintStatistics.LinkedFromIsolatedCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.LinkedFromIsolated);

        // Duplicate Content.
        hintStatistics.UrlsWithDuplicateContentCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateContent);
        // Every duplicate content coverage divides by IndexableHtmlUrls. Duplicates among 500
        // indexable pages, 25 of them, give 5, whatever the number of non-indexable pages.
        hintStatistics.UrlsWithDuplicateTitleCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateTitle);
        hintStatistics.UrlsWithDuplicateH1Coverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateH1);
        hintStatistics.UrlsWithDuplicateMetaDescriptionCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateMetaDescription);
        hintStatistics.UrlsWithDuplicateTitleAndMetaDescriptionCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateTitleAndMetaDescription);
        hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder);

        // Social.
        hintStatistics.OpenGraphTagsMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphTagsMissing);
        // Social tag checks (missing, incomplete, misplaced, repeated, relative image URL, image
        // status, validity, size) divide by InternalSuccessfulHtmlUrls.
        hintStatistics.OpenGraphTagsIncompleteCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphTagsIncomplete);
        hintStatistics.OpenGraphTagsOutsideOfHeadCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphTagsOutsideOfHead);
        hintStatistics.OpenGraphTagsMultipleCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphTagsMultiple);
        hintStatistics.OpenGraphUrlNotCanonicalCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphUrlNotCanonical);
        hintStatistics.OpenGraphImageRelativeUrlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphImageRelativeUrl);
        hintStatistics.XCardsMissingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardsMissing);
        hintStatistics.XCardsIncompleteCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardsIncomplete);
        hintStatistics.XCardsOutsideOfHeadCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardsOutsideOfHead);
        hintStatistics.XCardsUsingPropertyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardsUsingProperty);
        hintStatistics.XCardsMultipleCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardsMultiple);
        hintStatistics.XCardImageRelativeUrlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardImageRelativeUrl);
        // Duplicate social titles and descriptions switch to IndexableHtmlUrls, matching the
        // duplicate content group above.
        hintStatistics.OpenGraphTitleDuplicateCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OpenGraphTitleDuplicate);
        hintStatistics.OpenGraphDescriptionDuplicateCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OpenGraphDescriptionDuplicate);
        hintStatistics.XCardTitleDuplicateCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.XCardTitleDuplicate);
        hintStatistics.XCardDescriptionDuplicateCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.XCardDescriptionDuplicate);
        hintStatistics.OpenGraphImageNon200Coverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphImageNon200);
        hintStatistics.OpenGraphImageInvalidCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphImageInvalid);
        hintStatistics.OpenGraphImageOver5MBCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphImageOver5MB);
        hintStatistics.OpenGraphImageIncorrectSizeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OpenGraphImageIncorrectSize);
        hintStatistics.XCardImageNon200Coverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardImageNon200);
        hintStatistics.XCardImageInvalidCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardImageInvalid);
        hintStatistics.XCardImageOver5MBCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardImageOver5MB);
        hintStatistics.XCardImageIncorrectSizeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.XCardImageIncorrectSize);

        // AMP
        hintStatistics.NearDuplicateCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NearDuplicate);
        // In this group, the near-duplicate count and the missing AMP alternative count divide by
        // IndexableHtmlUrls. Every other AMP coverage divides by AmpUrls, so a crawl without AMP
        // URLs gets 0 for them.
        hintStatistics.AmpInvalidCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpInvalid);
        hintStatistics.UrlsMissingAmpAlternativeCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsMissingAmpAlternative);
        hintStatistics.AmpUrlNotAmpHtmlCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlNotAmpHtml);
        hintStatistics.AmpUrlLoopsCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlLoops);
        hintStatistics.SelfReferencingAmpUrlsCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.SelfReferencingAmpUrls);
        hintStatistics.AmpUrlsNoindexCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsNoindex);
        hintStatistics.AmpUrlsErrorCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsError);
        hintStatistics.AmpUrlsNotFoundCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsNotFound);
        hintStatistics.AmpUrlsForbiddenCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsForbidden);
        hintStatistics.AmpUrlsDisallowedCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsDisallowed);
        hintStatistics.AmpUrlsRedirectCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsRedirect);
        hintStatistics.AmpUrlsCanonicalizedCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsCanonicalized);
        hintStatistics.AmpUrlsMissingCanonicalCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsMissingCanonical);
        hintStatistics.AmpUrlOnlyFoundInRenderedDomCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlOnlyFoundInRenderedDom);
        // AMP canonical target checks are measured per AMP URL, not per canonical target.
        hintStatistics.AmpCanonicalUrlsDisallowedCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsDisallowed);
        hintStatistics.AmpCanonicalUrlsNoindexCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNoindex);
        hintStatistics.AmpCanonicalUrlsErrorCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsError);
        hintStatistics.AmpCanonicalUrlsRedirectCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsRedirect);
        hintStatistics.AmpCanonicalUrlsCanonicalizedCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsCanonicalized);
        hintStatistics.AmpCanonicalUrlsNotIndexableCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNotIndexable);
        hintStatistics.AmpCanonicalUrlsForbiddenCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsForbidden);
        hintStatistics.AmpCanonicalUrlsNotFoundCoverage = Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNotFound);

        // Security.
        hintStatistics.MissingStrictTransportSecurityCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingStrictTransportSecurity);
        // Strict transport security, referrer policy and content-type-options checks divide by
        // InternalSuccessfulUrls, which covers every successful internal URL. From
        // LeaksServerInformation on, the base narrows to InternalSuccessfulHtmlUrls.
        hintStatistics.MissingReferrerPolicyCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingReferrerPolicy);
        hintStatistics.MissingXContentTypeOptionsCoverage = Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingXContentTypeOptions);
        // Server leaks, framing, scripting protection, content security policy, mixed content,
        // password fields over HTTP, form downgrades, vulnerable links and integrity attributes
        // are page-level checks over successful HTML pages.
        hintStatistics.LeaksServerInformationCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LeaksServerInformation);
        hintStatistics.MissingXFrameOptionsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingXFrameOptions);
        hintStatistics.MissingXssProtectionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingXssProtection);
        hintStatistics.MissingContentSecurityPolicyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingContentSecurityPolicy);
        hintStatistics.HasProtocolRelativeResourcesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasProtocolRelativeResources);
        hintStatistics.ContainsPasswordFieldOnHttpCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsPasswordFieldOnHttp);
        hintStatistics.LoadsUnsecureResourcesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LoadsUnsecureResources);
        hintStatistics.ContainsFormHttpsToHttpCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsFormHttpsToHttp);
        hintStatistics.HasVulnerableLinksCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasVulnerableLinks);
        hintStatistics.HasCdnScriptsWithoutIntegrityCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasCdnScriptsWithoutIntegrity);
        hintStatistics.HasCdnStylesheetsWithoutIntegrityCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasCdnStylesheetsWithoutIntegrity);

        // Performance budget.
        hintStatistics.FailedPerformanceBudgetDocumentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetDocument);
        // Each performance budget category is the share of successful HTML pages that failed that
        // category's budget.
        hintStatistics.FailedPerformanceBudgetStyleSheetCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetStyleSheet);
        hintStatistics.FailedPerformanceBudgetScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetScript);
        hintStatistics.FailedPerformanceBudgetImageCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetImage);
        hintStatistics.FailedPerformanceBudgetMediaCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetMedia);
        hintStatistics.FailedPerformanceBudgetFontCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetFont);
        hintStatistics.FailedPerformanceBudgetThirdPartyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetThirdParty);
        hintStatistics.FailedPerformanceBudgetOtherCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetOther);
        hintStatistics.FailedPerformanceBudgetTotalCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetTotal);

        // Page insights.
        hintStatistics.EnsureTextRemainsVisibleDuringWebFontLoadCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EnsureTextRemainsVisibleDuringWebFontLoad);

        // Best practices.
        hintStatistics.ServeStaticAssetsWithAnEfficientCachePolicyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ServeStaticAssetsWithAnEfficientCachePolicy);
        // Best practice audits are page-level, so each is a share of InternalSuccessfulHtmlUrls.
        hintStatistics.AvoidChainingCriticalRequestsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidChainingCriticalRequests);
        hintStatistics.KeepRequestCountsLowAndTransferSizesSmallCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.KeepRequestCountsLowAndTransferSizesSmall);
        hintStatistics.MinifyCssCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyCss);
        hintStatistics.MinifyHtmlCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyHtml);
        hintStatistics.MinifyJavaScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyJavaScript);
        hintStatistics.EliminateRenderBlockingResourcesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EliminateRenderBlockingResources);
        hintStatistics.PreconnectToRequiredOriginsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.PreconnectToRequiredOrigins);
        hintStatistics.AvoidsAnExcessiveDOMCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidsAnExcessiveDOM);
        hintStatistics.AvoidEnormousNetworkPayloadsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidEnormousNetworkPayloads);
        hintStatistics.UseHTTP2ForItsOwnResourcesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UseHTTP2ForItsOwnResources);
        hintStatistics.UsesPassiveListenersToImproveScrollingPerformanceCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UsesPassiveListenersToImproveScrollingPerformance);

        // Opportunities.
        hintStatistics.InitialServerResponseTimeWasShortCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.InitialServerResponseTimeWasShort);
        // Opportunity audits also divide by InternalSuccessfulHtmlUrls, counting pages rather than
        // individual resources.
        hintStatistics.EnableTextCompressionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EnableTextCompression);
        hintStatistics.EfficientlyEncodeImagesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EfficientlyEncodeImages);
        hintStatistics.ProperlySizeImagesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ProperlySizeImages);
        hintStatistics.DeferOffscreenImagesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DeferOffscreenImages);
        hintStatistics.ImagesWithoutDimensionsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ImagesWithoutDimensions);
        hintStatistics.ServeImagesInNextGenFormatsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ServeImagesInNextGenFormats);
        hintStatistics.UseVideoFormatsForAnimatedContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UseVideoFormatsForAnimatedContent);
        hintStatistics.UnusedCSSCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UnusedCSS);
        hintStatistics.UnusedJavaScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UnusedJavaScript);

        // LCP.
        hintStatistics.LcpImageNotDiscoverableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpImageNotDiscoverable);
        // LCP checks divide by InternalSuccessfulHtmlUrls, one count per page.
        hintStatistics.LcpImageLazyLoadedCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpImageLazyLoaded);
        hintStatistics.LcpImageMissingFetchPriorityCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpImageMissingFetchPriority);
        hintStatistics.LcpBreakdownSlowCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpBreakdownSlow);
        hintStatistics.LcpRenderDelayHighCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpRenderDelayHigh);
        hintStatistics.LcpLoadDelayHighCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LcpLoadDelayHigh);

        // CLS.
        hintStatistics.ClsUnsizedImageCulpritCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ClsUnsizedImageCulprit);
        // CLS culprit checks divide by InternalSuccessfulHtmlUrls in the same way.
        hintStatistics.ClsIframeCulpritCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ClsIframeCulprit);
        hintStatistics.ClsWebFontCulpritCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ClsWebFontCulprit);

        // Diagnostics.
        hintStatistics.LayoutShiftCulpritsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LayoutShiftCulprits);
        // Diagnostic audits divide by InternalSuccessfulHtmlUrls too; none of this block has
        // Indexable or NotIndexable variants.
        hintStatistics.ForcedReflowCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ForcedReflow);
        hintStatistics.LargeLayoutOrStyleRecalcCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LargeLayoutOrStyleRecalc);
        hintStatistics.DocumentRequestLatencyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DocumentRequestLatency);
        hintStatistics.CriticalRequestChainTooLongCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.CriticalRequestChainTooLong);
        hintStatistics.UnusedPreconnectsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UnusedPreconnects);
        hintStatistics.RenderBlockingRequestsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.RenderBlockingRequests);
        hintStatistics.FontDisplayBlocksTextCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FontDisplayBlocksText);
        hintStatistics.ReduceUnminifiedCssCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ReduceUnminifiedCss);
        hintStatistics.ReduceUnminifiedJavaScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ReduceUnminifiedJavaScript);
        hintStatistics.ViewportNotOptimizedForMobileCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ViewportNotOptimizedForMobile);
        hintStatistics.LegacyJavaScriptCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LegacyJavaScript);

        // Pass.
        hintStatistics.AvoidMultiplePageRedirectsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidMultiplePageRedirects);

        // XML Sitemaps.
        hintStatistics.UrlsInMultipleSitemapsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.UrlsInMultipleSitemaps);
        // Every sitemap coverage divides by SitemapUrls, including the indexable and non-indexable
        // sitemap counts, so 450 indexable among 500 sitemap URLs give 90.
        hintStatistics.NotFoundSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.NotFoundSitemapUrls);
        hintStatistics.ErrorSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.ErrorSitemapUrls);
        hintStatistics.ForbiddenSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.ForbiddenSitemapUrls);
        hintStatistics.TimeoutSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.TimeoutSitemapUrls);
        hintStatistics.DisallowedSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.DisallowedSitemapUrls);
        hintStatistics.RedirectedSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.RedirectedSitemapUrls);
        hintStatistics.CanonicalizedSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.CanonicalizedSitemapUrls);
        hintStatistics.NoindexedSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.NoindexedSitemapUrls);
        hintStatistics.IndexableSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.IndexableSitemapUrls);
        hintStatistics.NonIndexableSitemapUrlsCoverage = Coverage(hintStatistics.SitemapUrls, hintStatistics.NonIndexableSitemapUrls);

        // Accessibility.
        hintStatistics.AccessibilityAreaAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAreaAlt);
        // Every accessibility coverage divides by InternalSuccessfulHtmlUrls and has only a plain
        // variant, so adding a new rule here needs just one line with the same base.
        hintStatistics.AccessibilityAriaAllowedAttrCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaAllowedAttr);
        hintStatistics.AccessibilityAriaCommandNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaCommandName);
        hintStatistics.AccessibilityAriaHiddenBodyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaHiddenBody);
        hintStatistics.AccessibilityAriaHiddenFocusCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaHiddenFocus);
        hintStatistics.AccessibilityAriaInputFieldNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaInputFieldName);
        hintStatistics.AccessibilityAriaMeterNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaMeterName);
        hintStatistics.AccessibilityAriaProgressbarNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaProgressbarName);
        hintStatistics.AccessibilityAriaRequiredAttrCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredAttr);
        hintStatistics.AccessibilityAriaRequiredChildrenCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredChildren);
        hintStatistics.AccessibilityAriaRequiredParentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredParent);
        hintStatistics.AccessibilityAriaRoledescriptionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRoledescription);
        hintStatistics.AccessibilityAriaRolesCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRoles);
        hintStatistics.AccessibilityAriaToggleFieldNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaToggleFieldName);
        hintStatistics.AccessibilityAriaTooltipNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaTooltipName);
        hintStatistics.AccessibilityAriaValidAttrValueCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaValidAttrValue);
        hintStatistics.AccessibilityAriaValidAttrCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaValidAttr);
        hintStatistics.AccessibilityAudioCaptionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAudioCaption);
        hintStatistics.AccessibilityBlinkCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityBlink);
        hintStatistics.AccessibilityButtonNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityButtonName);
        hintStatistics.AccessibilityBypassCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityBypass);
        hintStatistics.AccessibilityColorContrastCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityColorContrast);
        hintStatistics.AccessibilityDefinitionListCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDefinitionList);
        hintStatistics.AccessibilityDlitemCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDlitem);
        hintStatistics.AccessibilityDocumentTitleCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDocumentTitle);
        hintStatistics.AccessibilityDuplicateIdActiveCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDuplicateIdActive);
        hintStatistics.AccessibilityDuplicateIdAriaCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDuplicateIdAria);
        hintStatistics.AccessibilityDuplicateIdCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDuplicateId);
        hintStatistics.AccessibilityFormFieldMultipleLabelsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFormFieldMultipleLabels);
        hintStatistics.AccessibilityFrameFocusableContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFrameFocusableContent);
        hintStatistics.AccessibilityFrameTitleCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFrameTitle);
        hintStatistics.AccessibilityHtmlHasLangCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHtmlHasLang);
        hintStatistics.AccessibilityHtmlLangValidCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHtmlLangValid);
        hintStatistics.AccessibilityHtmlXmlLangMismatchCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHtmlXmlLangMismatch);
        hintStatistics.AccessibilityImageAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityImageAlt);
        hintStatistics.AccessibilityInputButtonNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityInputButtonName);
        hintStatistics.AccessibilityInputImageAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityInputImageAlt);
        hintStatistics.AccessibilityLabelCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLabel);
        hintStatistics.AccessibilityLinkNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLinkName);
        hintStatistics.AccessibilityListCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityList);
        hintStatistics.AccessibilityListItemCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityListItem);
        hintStatistics.AccessibilityMarqueeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMarquee);
        hintStatistics.AccessibilityMetaRefreshCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaRefresh);
        hintStatistics.AccessibilityNestedInteractiveCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityNestedInteractive);
        hintStatistics.AccessibilityNoAutoplayAudioCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityNoAutoplayAudio);
        hintStatistics.AccessibilityObjectAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityObjectAlt);
        hintStatistics.AccessibilityRoleImgAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityRoleImgAlt);
        hintStatistics.AccessibilityScrollableRegionFocusableCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityScrollableRegionFocusable);
        hintStatistics.AccessibilitySelectNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilitySelectName);
        hintStatistics.AccessibilityServerSideImageMapCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityServerSideImageMap);
        hintStatistics.AccessibilitySvgImgAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilitySvgImgAlt);
        hintStatistics.AccessibilityTdHeadersAttrCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTdHeadersAttr);
        hintStatistics.AccessibilityThHasDataCellsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityThHasDataCells);
        hintStatistics.AccessibilityValidLangCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityValidLang);
        hintStatistics.AccessibilityVideoCaptionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityVideoCaption);
        hintStatistics.AccessibilityAutocompleteValidCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAutocompleteValid);
        hintStatistics.AccessibilityAvoidInlineSpacingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAvoidInlineSpacing);
        hintStatistics.AccessibilityAccessKeysCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAccessKeys);
        hintStatistics.AccessibilityAriaAllowedRoleCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaAllowedRole);
        hintStatistics.AccessibilityAriaDialogNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaDialogName);
        hintStatistics.AccessibilityAriaTextCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaText);
        hintStatistics.AccessibilityAriaTreeitemNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaTreeitemName);
        hintStatistics.AccessibilityEmptyHeadingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityEmptyHeading);
        hintStatistics.AccessibilityEmptyTableHeaderCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityEmptyTableHeader);
        hintStatistics.AccessibilityFrameTestedCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFrameTested);
        hintStatistics.AccessibilityFrameTitleUniqueCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFrameTitleUnique);
        hintStatistics.AccessibilityHeadingOrderCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHeadingOrder);
        hintStatistics.AccessibilityImageRedundantAltCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityImageRedundantAlt);
        hintStatistics.AccessibilityLabelTitleOnlyCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLabelTitleOnly);
        hintStatistics.AccessibilityLandmarkBannerIsTopLevelCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkBannerIsTopLevel);
        hintStatistics.AccessibilityLandmarkComplementaryIsTopLevelCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkComplementaryIsTopLevel);
        hintStatistics.AccessibilityLandmarkContentinfoIsTopLevelCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkContentinfoIsTopLevel);
        hintStatistics.AccessibilityLandmarkMainIsTopLevelCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkMainIsTopLevel);
        hintStatistics.AccessibilityLandmarkNoDuplicateBannerCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkNoDuplicateBanner);
        hintStatistics.AccessibilityLandmarkNoDuplicateContentinfoCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkNoDuplicateContentinfo);
        hintStatistics.AccessibilityLandmarkNoDuplicateMainCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkNoDuplicateMain);
        hintStatistics.AccessibilityLandmarkOneMainCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkOneMain);
        hintStatistics.AccessibilityLandmarkUniqueCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkUnique);
        hintStatistics.AccessibilityMetaViewportLargeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaViewportLarge);
        hintStatistics.AccessibilityMetaViewportCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaViewport);
        hintStatistics.AccessibilityPageHasHeadingOneCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityPageHasHeadingOne);
        hintStatistics.AccessibilityPresentationRoleConflictCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityPresentationRoleConflict);
        hintStatistics.AccessibilityLandmarkRegionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLandmarkRegion);
        hintStatistics.AccessibilityScopeAttrValidCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityScopeAttrValid);
        hintStatistics.AccessibilitySkipLinkCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilitySkipLink);
        hintStatistics.AccessibilityTabindexCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTabindex);
        hintStatistics.AccessibilityTableDuplicateNameCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTableDuplicateName);
        hintStatistics.AccessibilityColorContrastEnhancedCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityColorContrastEnhanced);
        hintStatistics.AccessibilityIdenticalLinksSamePurposeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityIdenticalLinksSamePurpose);
        hintStatistics.AccessibilityMetaRefreshNoExceptionsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaRefreshNoExceptions);
        hintStatistics.AccessibilityCssOrientationLockCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityCssOrientationLock);
        hintStatistics.AccessibilityFocusOrderSemanticsCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityFocusOrderSemantics);
        hintStatistics.AccessibilityHiddenContentCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHiddenContent);
        hintStatistics.AccessibilityLabelContentNameMismatchCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLabelContentNameMismatch);
        hintStatistics.AccessibilityLinkInTextBlockCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLinkInTextBlock);
        hintStatistics.AccessibilityPAsHeadingCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityPAsHeading);
        hintStatistics.AccessibilityTableFakeCaptionCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTableFakeCaption);
        hintStatistics.AccessibilityTdHasHeaderCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTdHasHeader);
        hintStatistics.AccessibilityTargetSizeCoverage = Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTargetSize);

        // Organic Search Traffic.
        hintStatistics.UrlsWithNoOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoOrganicVisits);
        // The NotIndexable count here does not come from the query but is derived as total minus
        // Indexable. The derived value feeds the NotIndexable coverage two lines down, so this
        // assignment must stay before it. With 120 URLs without organic visits, 80 of them
        // indexable, the result is 40, and with 200 non-indexable HTML URLs the coverage is 20. A
        // negative difference is clamped to 0 by Coverage.
        hintStatistics.UrlsWithNoOrganicVisitsNotIndexable = hintStatistics.UrlsWithNoOrganicVisits - hintStatistics.UrlsWithNoOrganicVisitsIndexable;
        hintStatistics.UrlsWithNoOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoOrganicVisitsIndexable);
        hintStatistics.UrlsWithNoOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoOrganicVisitsNotIndexable);
        hintStatistics.DisallowedUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.DisallowedUrlsWithOrganicVisits);
        // Disallowed URLs with organic visits count entirely as not indexable. The Indexable count
        // and coverage are forced to 0, and the NotIndexable count copies the total before its
        // coverage is taken over NonIndexableHtmlUrls.
        hintStatistics.DisallowedUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.DisallowedUrlsWithOrganicVisitsNotIndexable = hintStatistics.DisallowedUrlsWithOrganicVisits;
        hintStatistics.DisallowedUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.DisallowedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.DisallowedUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.RedirectedUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.RedirectedUrlsWithOrganicVisits);
        // Redirected, not-found, error, canonicalized and forbidden URLs with organic visits
        // repeat the same rule: zero Indexable count and coverage, NotIndexable equal to the
        // total.
        hintStatistics.RedirectedUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.RedirectedUrlsWithOrganicVisitsNotIndexable = hintStatistics.RedirectedUrlsWithOrganicVisits;
        hintStatistics.RedirectedUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.RedirectedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.RedirectedUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.NotFoundUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NotFoundUrlsWithOrganicVisits);
        hintStatistics.NotFoundUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.NotFoundUrlsWithOrganicVisitsNotIndexable = hintStatistics.NotFoundUrlsWithOrganicVisits;
        hintStatistics.NotFoundUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.NotFoundUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NotFoundUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.ErrorUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.ErrorUrlsWithOrganicVisits);
        hintStatistics.ErrorUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.ErrorUrlsWithOrganicVisitsNotIndexable = hintStatistics.ErrorUrlsWithOrganicVisits;
        hintStatistics.ErrorUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.ErrorUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.ErrorUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.NoindexedUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexedUrlsWithOrganicVisits);
        // For noindexed URLs with organic visits, the Indexable count is set to 0 and NotIndexable
        // copies the total before its coverage is taken over NonIndexableHtmlUrls.
        hintStatistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.NoindexedUrlsWithOrganicVisitsNotIndexable = hintStatistics.NoindexedUrlsWithOrganicVisits;
        hintStatistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.NoindexedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoindexedUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.CanonicalizedUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalizedUrlsWithOrganicVisits);
        hintStatistics.CanonicalizedUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable = hintStatistics.CanonicalizedUrlsWithOrganicVisits;
        hintStatistics.CanonicalizedUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.CanonicalizedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.ForbiddenUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.ForbiddenUrlsWithOrganicVisits);
        hintStatistics.ForbiddenUrlsWithOrganicVisitsIndexable = 0;
        hintStatistics.ForbiddenUrlsWithOrganicVisitsNotIndexable = hintStatistics.ForbiddenUrlsWithOrganicVisits;
        hintStatistics.ForbiddenUrlsWithOrganicVisitsIndexableCoverage = 0;
        hintStatistics.ForbiddenUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.ForbiddenUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.OrphanUrlsWithOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanUrlsWithOrganicVisits);
        // Orphan URLs with organic visits keep both their Indexable and NotIndexable counts as the
        // query left them, with no derivation, and use the indexable and non-indexable bases.
        hintStatistics.OrphanUrlsWithOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OrphanUrlsWithOrganicVisitsIndexable);
        hintStatistics.OrphanUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.OrphanUrlsWithOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithOnlyMobileOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOnlyMobileOrganicVisits);
        // Device-specific visit checks derive NotIndexable by subtraction, as the no-visits block
        // does. Each derived value is assigned before the coverage line that reads it.
        hintStatistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable = hintStatistics.UrlsWithOnlyMobileOrganicVisits - hintStatistics.UrlsWithOnlyMobileOrganicVisitsIndexable;
        hintStatistics.UrlsWithOnlyMobileOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOnlyMobileOrganicVisitsIndexable);
        hintStatistics.UrlsWithOnlyMobileOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithOnlyDesktopOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOnlyDesktopOrganicVisits);
        hintStatistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable = hintStatistics.UrlsWithOnlyDesktopOrganicVisits - hintStatistics.UrlsWithOnlyDesktopOrganicVisitsIndexable;
        hintStatistics.UrlsWithOnlyDesktopOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOnlyDesktopOrganicVisitsIndexable);
        hintStatistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithOnlyTabletOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOnlyTabletOrganicVisits);
        hintStatistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable = hintStatistics.UrlsWithOnlyTabletOrganicVisits - hintStatistics.UrlsWithOnlyTabletOrganicVisitsIndexable;
        hintStatistics.UrlsWithOnlyTabletOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOnlyTabletOrganicVisitsIndexable);
        hintStatistics.UrlsWithOnlyTabletOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithNoMobileOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoMobileOrganicVisits);
        hintStatistics.UrlsWithNoMobileOrganicVisitsNotIndexable = hintStatistics.UrlsWithNoMobileOrganicVisits - hintStatistics.UrlsWithNoMobileOrganicVisitsIndexable;
        hintStatistics.UrlsWithNoMobileOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoMobileOrganicVisitsIndexable);
        hintStatistics.UrlsWithNoMobileOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoMobileOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithNoDesktopOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoDesktopOrganicVisits);
        hintStatistics.UrlsWithNoDesktopOrganicVisitsNotIndexable = hintStatistics.UrlsWithNoDesktopOrganicVisits - hintStatistics.UrlsWithNoDesktopOrganicVisitsIndexable;
        hintStatistics.UrlsWithNoDesktopOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoDesktopOrganicVisitsIndexable);
        hintStatistics.UrlsWithNoDesktopOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoDesktopOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithNoTabletOrganicVisitsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoTabletOrganicVisits);
        hintStatistics.UrlsWithNoTabletOrganicVisitsNotIndexable = hintStatistics.UrlsWithNoTabletOrganicVisits - hintStatistics.UrlsWithNoTabletOrganicVisitsIndexable;
        hintStatistics.UrlsWithNoTabletOrganicVisitsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoTabletOrganicVisitsIndexable);
        hintStatistics.UrlsWithNoTabletOrganicVisitsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoTabletOrganicVisitsNotIndexable);
        hintStatistics.UrlsWithHighBounceRateCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithHighBounceRate);
        // The bounce rate, time-on-page and goal conversion checks below use the same subtraction
        // and the same three bases.
        hintStatistics.UrlsWithHighBounceRateNotIndexable = hintStatistics.UrlsWithHighBounceRate - hintStatistics.UrlsWithHighBounceRateIndexable;
        hintStatistics.UrlsWithHighBounceRateIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithHighBounceRateIndexable);
        hintStatistics.UrlsWithHighBounceRateNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithHighBounceRateNotIndexable);
        hintStatistics.UrlsWithLowAvgTimeOnPageCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithLowAvgTimeOnPage);
        hintStatistics.UrlsWithLowAvgTimeOnPageNotIndexable = hintStatistics.UrlsWithLowAvgTimeOnPage - hintStatistics.UrlsWithLowAvgTimeOnPageIndexable;
        hintStatistics.UrlsWithLowAvgTimeOnPageIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithLowAvgTimeOnPageIndexable);
        hintStatistics.UrlsWithLowAvgTimeOnPageNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithLowAvgTimeOnPageNotIndexable);
        hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsCoverage = Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversions);
        hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable = hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversions - hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable;
        hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexableCoverage = Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable);
        hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexableCoverage = Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable);
    }

    /// <summary>
    /// Returns count as a percentage of total, between 0 and 100, using as few decimal places as
    /// keep a non-zero share visible. Two decimals are the default, and smaller shares get up to
    /// five. For example, total 400 and count 10 give 2.5, and total 200,000 and count 1 give
    /// 0.001.
    /// </summary>
    internal static decimal Coverage(long total, int count)
    {
        // A zero total would divide by zero, and a zero count returns exactly 0m, so a hint with
        // no hits never shows a rounded trace value.
        if (total == 0 || count == 0)
        {
            return 0m;
        }

        // The division comes first, then the multiplication, both in decimal. Total 3 and count 2
        // give 33.333... times 2, which is 66.666... and rounds to 66.67. AwayFromZero sends an
        // exact half such as 12.345 up to 12.35.
        decimal result = Math.Round(100m / total * count, 2, MidpointRounding.AwayFromZero);
        // A share that rounds to 0.00 at two places is rounded again with three places. Total
        // 200,000 and count 1 give 0.0005, which is 0.00 at two places and 0.001 at three.
        if (result < 0.01m)
        {
            result = Math.Round(100m / total * count, 3, MidpointRounding.AwayFromZero);
        }

        // A three-place result of 0.001 or more is kept. Total 1,000,000 and count 1 give 0.0001,
        // which becomes 0.000 and moves on to four places.
        if (result < 0.001m)
        {
            result = Math.Round(100m / total * count, 4, MidpointRounding.AwayFromZero);
        }

        // The last step uses five places: total 10,000,000 and count 1 give 0.00001. Anything
        // smaller, such as total 1,000,000,000 and count 1, still rounds to 0 at five places and
        // returns 0.
        if (result < 0.0001m)
        {
            result = Math.Round(100m / total * count, 5, MidpointRounding.AwayFromZero);
        }

        // Clamping bounds the result to 0 through 100. A count above its base, say 150 of 100,
        // returns 100, and a negative count, such as a derived NotIndexable below zero, ends as 0.
        return Math.Clamp(result, 0m, 100m);
    }

    /// <summary>
    /// Recomputes the global and per-section triggered and passed counters on hintStatistics from
    /// the hint catalogue. Only entries of type Hint are considered. With performance insights on,
    /// hints hidden in that mode are dropped; with them off, hints that require insights are
    /// dropped. A hint is counted only if it is not ignored, a getter exists for its id and
    /// CanIncludeHint allows it. A value above zero counts it as triggered, otherwise passed.
    /// </summary>
    public static void UpdatesTotals(WebsiteAuditCrawlSettings settings, HintStatistics hintStatistics, bool performanceInsightsEnabled = false)
    {
        // Filtered hint list (hints only, not insights or filters).
        var filteredHints = HintsClient.Hints.Where(x => x.Type == HintType.Hint && (performanceInsightsEnabled ? !x.HiddenWhenPerformanceInsights : !x.RequiresPerformanceInsights));

        // Quickly map ONLY the Getters, no Setters or expensive attribute filtering needed
        var getters = FastReflection.GetAllPropertyGetters<HintStatistics>();

        // The counters are reset first, so calling this again on the same object recomputes them
        // instead of adding to earlier totals.
        InitializeHintStatistics(hintStatistics);

        foreach (Hint hint in filteredHints)
        {
            // An ignored hint counts in neither passed nor triggered totals. It is skipped if its
            // IsIgnored flag is set or if the crawl settings list either of its two identifiers.
            if (IsHintIgnored(hint, settings))
            {
                continue;
            }

            // The hint id is the key into the getter dictionary built from HintStatistics. A hint
            // whose id has no matching getter is left out of every counter.
            var hintId = hint.GetHintId();

            // Try to get the getter from our dictionary (O(1) lookup)
            if (getters.TryGetValue(hintId, out var getter))
            {
                // CanIncludeHint sees the statistics object as it stands, including counters
                // already updated by earlier hints in this loop, with false as its last argument.
                // An excluded hint is counted nowhere.
                if (!HintsClient.CanIncludeHint(settings, hintStatistics, hint, false))
                {
                    continue;
                }

                // Execute the compiled delegate instead of property.GetValue()
                var definition = getter(hintStatistics);
                // Triggered starts as false, so a null value read through the getter counts the
                // hint as passed.
                bool triggered = false;

                if (definition != null)
                {
                    // A value is cast to int and compared with zero: 3 counts the hint as
                    // triggered, while 0 counts it as passed.
                    triggered = (int)definition > 0;
                }

                // The global and section counters receive the same flag. Hints plus PassedHints
                // therefore equal the number of hints that got this far.
                UpdateGlobalCounters(hintStatistics, triggered);
                UpdateSectionCounters(hintStatistics, hint, triggered);
            }
        }
    }

    /// <summary>
    /// Zeroes each of the 25 counter pairs that UpdateGlobalCounters, UpdateSectionCounters and
    /// HandleOnPageSubSections increment. Every run of UpdatesTotals starts from zero even when the
    /// statistics object came from an earlier serialization.
    /// </summary>
    private static void InitializeHintStatistics(HintStatistics hintStatistics)
    {
        hintStatistics.PassedHints = 0;
        hintStatistics.Hints = 0;
        hintStatistics.SeoReportPassedHints = 0;
        hintStatistics.SeoReportHints = 0;
        hintStatistics.RedirectsPassedHints = 0;
        hintStatistics.RedirectsHints = 0;
        hintStatistics.IndexabilityPassedHints = 0;
        hintStatistics.IndexabilityHints = 0;
        hintStatistics.CanonicalPassedHints = 0;
        hintStatistics.CanonicalHints = 0;
        hintStatistics.RobotsPassedHints = 0;
        hintStatistics.RobotsHints = 0;
        hintStatistics.InternalUrlsPassedHints = 0;
        hintStatistics.InternalUrlsHints = 0;
        hintStatistics.ExternalUrlsPassedHints = 0;
        hintStatistics.ExternalUrlsHints = 0;
        hintStatistics.InternationalPassedHints = 0;
        hintStatistics.InternationalHints = 0;
        hintStatistics.FrontendPassedHints = 0;
        hintStatistics.FrontendHints = 0;
        hintStatistics.PageSpeedPassedHints = 0;
        hintStatistics.PageSpeedHints = 0;
        hintStatistics.PerformancePassedHints = 0;
        hintStatistics.PerformanceHints = 0;
        hintStatistics.MobileFriendlyPassedHints = 0;
        hintStatistics.MobileFriendlyHints = 0;
        hintStatistics.SecurityPassedHints = 0;
        hintStatistics.SecurityHints = 0;
        hintStatistics.AccessibilityPassedHints = 0;
        hintStatistics.AccessibilityHints = 0;
        hintStatistics.LinksPassedHints = 0;
        hintStatistics.LinksHints = 0;
        hintStatistics.OnPagePassedHints = 0;
        hintStatistics.OnPageHints = 0;
        hintStatistics.SeoPassedHints = 0;
        hintStatistics.SeoHints = 0;
        hintStatistics.HtmlPassedHints = 0;
        hintStatistics.HtmlHints = 0;
        hintStatistics.DuplicateContentPassedHints = 0;
        hintStatistics.DuplicateContentHints = 0;
        hintStatistics.SocialPassedHints = 0;
        hintStatistics.SocialHints = 0;
        hintStatistics.ResourcesPassedHints = 0;
        hintStatistics.ResourcesHints = 0;
        hintStatistics.OrganicSearchTrafficPassedHints = 0;
        hintStatistics.OrganicSearchTrafficHints = 0;
        hintStatistics.XmlSitemapsPassedHints = 0;
        hintStatistics.XmlSitemapsHints = 0;
        hintStatistics.RenderedPassedHints = 0;
        hintStatistics.RenderedHints = 0;
    }

    /// <summary>
    /// True when the hint's own IsIgnored flag is set or when IgnoredHintIds contains either
    /// hint.Id or the value of GetHintId. A settings list holding either identifier excludes the
    /// hint.
    /// </summary>
    private static bool IsHintIgnored(Hint hint, WebsiteAuditCrawlSettings settings)
    {
        return hint.IsIgnored ||
               settings.IgnoredHintIds.Contains(hint.Id) ||
               settings.IgnoredHintIds.Contains(hint.GetHintId());
    }

    /// <summary>
    /// Hints counts triggered hints and PassedHints counts the rest. Ten counted hints with 3
    /// triggered give Hints 3 and PassedHints 7.
    /// </summary>
    private static void UpdateGlobalCounters(HintStatistics hintStatistics, bool triggered)
    {
        if (!triggered)
        {
            hintStatistics.PassedHints++;
            return;
        }
        hintStatistics.Hints++;
    }

    /// <summary>
    /// isPassed holds the triggered flag passed in by UpdatesTotals. IncrementCounterPair bumps the
    /// section's Passed counter when it is false and the section's Hints counter when it is true.
    /// Beyond the global pair, a hint can update up to three pairs: the SEO report pair, its own
    /// section pair, or for On Page the On Page pair plus an SEO or HTML sub-pair.
    /// </summary>
    private static void UpdateSectionCounters(HintStatistics hintStatistics, Hint hint, bool isPassed)
    {
        var section = hint.Section;
        var subSection = hint.SubSection;

        // Handle SEO Report sections set logic
        var seoReportSections = new HashSet<string>(StringComparer.Ordinal)
        {
            "AMP", "Indexability", "Internal URLs", "International",
            "Links", "On Page", "Redirects", "XML Sitemaps", "Duplicate Content", "Social"
        };

        // Sections in this set also feed the SEO report pair. AMP is in the set but has no entry
        // in the dictionary below, so AMP hints reach only the global and SEO report counters. On
        // Page is counted separately by HandleOnPageSubSections.
        if (seoReportSections.Contains(section))
        {
            IncrementCounterPair(
                () => hintStatistics.SeoReportPassedHints++,
                () => hintStatistics.SeoReportHints++,
                isPassed
            );
        }

        // Rebuilt on every call, this dictionary maps a section name to the counter pair it
        // updates, compared ordinally and so case-sensitively. Sections not present here, such as
        // On Page, AMP or any unlisted name, update no pair at this step.
        var actions = new Dictionary<string, Action<bool>>(StringComparer.Ordinal)
        {
            ["Redirects"] = passed => IncrementCounterPair(
                () => hintStatistics.RedirectsPassedHints++,
                () => hintStatistics.RedirectsHints++,
                passed),

            ["Indexability"] = passed => IncrementCounterPair(
                () => hintStatistics.IndexabilityPassedHints++,
                () => hintStatistics.IndexabilityHints++,
                passed),

            ["Canonical"] = passed => IncrementCounterPair(
                () => hintStatistics.CanonicalPassedHints++,
                () => hintStatistics.CanonicalHints++,
                passed),

            ["Robots"] = passed => IncrementCounterPair(
                () => hintStatistics.RobotsPassedHints++,
                () => hintStatistics.RobotsHints++,
                passed),

            ["Internal URLs"] = passed => IncrementCounterPair(
                () => hintStatistics.InternalUrlsPassedHints++,
                () => hintStatistics.InternalUrlsHints++,
                passed),

            ["External URLs"] = passed => IncrementCounterPair(
                () => hintStatistics.ExternalUrlsPassedHints++,
                () => hintStatistics.ExternalUrlsHints++,
                passed),

            ["International"] = passed => IncrementCounterPair(
                () => hintStatistics.InternationalPassedHints++,
                () => hintStatistics.InternationalHints++,
                passed),

            ["Front-end"] = passed => IncrementCounterPair(
                () => hintStatistics.FrontendPassedHints++,
                () => hintStatistics.FrontendHints++,
                passed),

            ["Page Speed"] = passed => IncrementCounterPair(
                () => hintStatistics.PageSpeedPassedHints++,
                () => hintStatistics.PageSpeedHints++,
                passed),

            ["Performance"] = passed => IncrementCounterPair(
                () => hintStatistics.PerformancePassedHints++,
                () => hintStatistics.PerformanceHints++,
                passed),

            ["Mobile Friendly"] = passed => IncrementCounterPair(
                () => hintStatistics.MobileFriendlyPassedHints++,
                () => hintStatistics.MobileFriendlyHints++,
                passed),

            ["Security"] = passed => IncrementCounterPair(
                () => hintStatistics.SecurityPassedHints++,
                () => hintStatistics.SecurityHints++,
                passed),

            ["Accessibility"] = passed => IncrementCounterPair(
                () => hintStatistics.AccessibilityPassedHints++,
                () => hintStatistics.AccessibilityHints++,
                passed),

            ["Links"] = passed => IncrementCounterPair(
                () => hintStatistics.LinksPassedHints++,
                () => hintStatistics.LinksHints++,
                passed),

            ["Duplicate Content"] = passed => IncrementCounterPair(
                () => hintStatistics.DuplicateContentPassedHints++,
                () => hintStatistics.DuplicateContentHints++,
                passed),

            ["Social"] = passed => IncrementCounterPair(
                () => hintStatistics.SocialPassedHints++,
                () => hintStatistics.SocialHints++,
                passed),

            ["Resources"] = passed => IncrementCounterPair(
                () => hintStatistics.ResourcesPassedHints++,
                () => hintStatistics.ResourcesHints++,
                passed),

            ["Organic Search Traffic"] = passed => IncrementCounterPair(
                () => hintStatistics.OrganicSearchTrafficPassedHints++,
                () => hintStatistics.OrganicSearchTrafficHints++,
                passed),

            ["XML Sitemaps"] = passed => IncrementCounterPair(
                () => hintStatistics.XmlSitemapsPassedHints++,
                () => hintStatistics.XmlSitemapsHints++,
                passed),

            ["Rendered"] = passed => IncrementCounterPair(
                () => hintStatistics.RenderedPassedHints++,
                () => hintStatistics.RenderedHints++,
                passed)
        };

        // Execute general section action
        if (actions.TryGetValue(section, out var action))
        {
            // A hint has a single Section, so at most one dictionary action runs for it.
            action(isPassed);
        }
        // Called for every hint; it returns without changes unless the section is On Page.
        HandleOnPageSubSections(hintStatistics, section, subSection, isPassed);
    }

    /// <summary>
    /// Counts On Page hints in the OnPage pair and, by sub-section, in the SEO or HTML pair; other
    /// sub-sections get only the OnPage pair. A triggered On Page hint with sub-section SEO raises
    /// SeoReportHints (earlier), OnPageHints and SeoHints, plus the global Hints.
    /// </summary>
    private static void HandleOnPageSubSections(HintStatistics hintStatistics, string section, string subSection, bool triggered)
    {
        // Handle 'On Page' section specifically
        if (string.Equals(section, "On Page", StringComparison.Ordinal))
        {
            IncrementCounterPair(
                () => hintStatistics.OnPagePassedHints++,
                () => hintStatistics.OnPageHints++,
                triggered
            );

            // Sub-section names are compared ordinally, so only the exact strings SEO and HTML
            // select the extra pairs.
            if (string.Equals(subSection, "SEO", StringComparison.Ordinal))
            {
                IncrementCounterPair(
                    () => hintStatistics.SeoPassedHints++,
                    () => hintStatistics.SeoHints++,
                    triggered
                );
            }
            else if (string.Equals(subSection, "HTML", StringComparison.Ordinal) &&
                     !string.Equals(section, "Front-end", StringComparison.Ordinal))
            {
                IncrementCounterPair(
                    () => hintStatistics.HtmlPassedHints++,
                    () => hintStatistics.HtmlHints++,
                    triggered
                );
            }
        }
    }

    /// <summary>
    /// Runs exactly one of the two actions: incrementPassed when triggered is false, incrementTotal
    /// when it is true. The lambdas close over the HintStatistics instance, so each increment lands
    /// on the caller's object.
    /// </summary>
    private static void IncrementCounterPair(Action incrementPassed, Action incrementTotal, bool triggered)
    {
        if (!triggered)
        {
            incrementPassed();
            return;
        }
        incrementTotal();
    }
}
