/*
 * Builds the CrawledLog that reports crawl progress for one audit, and reads the counts from
 * either the audit data or the scheduler data depending on whether the config is cloud. Both paths
 * pick a scheduler stage from the options, use that stage's maximum depth to query counts from the
 * "data.sb" file in the data directory through a scoped session, pass the counts to Init and fix
 * UrlsPerSecond at 5. The non-cloud path then opens a read-only SQLite connection to the same file
 * and sets Scheduled from page-to-crawl counts. The cloud path instead asks a scheduler queue
 * cache for the remaining count within the stage's depth range.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.PageScheduler.Queries;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler
{
#pragma warning disable S4056 // Overloads with a CultureInfo or an IFormatProvider parameter should be used
    public static class CrawledLogFactory
    {
        /// <summary>
        /// Always creates an instance of the crawled log, even if no data is returned from the
        /// database - meaning there will be 1 row there, with all zero counts. If no crawl is
        /// running, this is to handle the edge case where we need the log but don't need any data.
        /// </summary>
        public static CrawledLog Create(ILogger logger, CrawledLogFactoryOptions options, DalrotixConfig config)
        {
            // Non-cloud installs read from the audit database and cloud installs read from the
            // schedule database. Both return a log even when the count query finds no rows.
            if (!config.IsCloud)
            {
                logger.Information("Creating crawled log from audit database");
                return CreateFromAuditCrawlData(logger, options);
            }

            logger.Information("Creating crawled log from schedule database");
            return CreateFromScheduleCrawlData(logger, options);

        }

        private static CrawledLog CreateFromScheduleCrawlData(ILogger logger, CrawledLogFactoryOptions options)
        {
            // The stage is set first because its maximum crawl depth limits the count query
            // further down.
            var crawledLog = new CrawledLog(options.MaximumNumberUrlsPerSecond)
            {
                SchedulerCrawlStage = CurrentCrawlDepth(options)
            };

            // The using declaration keeps the session acquired until the method returns, and the
            // count query below runs through it.
            using var _ = ProcessDatabaseSessionCache.AcquireScoped(Path.Combine(options.DataDirectory, "data.sb"), logger);

            var maxDepth = crawledLog.SchedulerCrawlStage.GetMaxCrawlDepth();
            var crawlCounts = _.Session.Query(new CrawlLogCountsQuery(maxDepth));

            crawledLog.Init(crawlCounts);
            // This overwrites any rate derived from the MaximumNumberUrlsPerSecond value passed to
            // the constructor.
            crawledLog.UrlsPerSecond = 5;

            // The cache opens on the same data directory with a null second argument and is
            // disposed when the method exits.
            using var cache = new PageSchedulerQueueSqliteCache(options.DataDirectory, null);
            // The helper turns the stage's maximum depth into the inclusive depth bounds used by
            // the remaining-count query.
            var (minDepth, maxDepthFinal) = SchedulerCrawlStageHelper.MinAnMaxDepthRange(maxDepth);
            crawlCounts.Remaining = cache.GetRemainingCount(minDepth, maxDepthFinal);
            return crawledLog;
        }

        private static CrawledLog CreateFromAuditCrawlData(ILogger logger, CrawledLogFactoryOptions options)
        {
            var crawledLog = new CrawledLog(options.MaximumNumberUrlsPerSecond)
            {
                SchedulerCrawlStage = CurrentCrawlDepth(options)
            };

            // The same file path serves both the pooled session and the read-only connection
            // opened below.
            var path = Path.Combine(options.DataDirectory, "data.sb");

            // A single-argument Path.Combine returns path unchanged.
            using var _ = ProcessDatabaseSessionCache.AcquireScoped(Path.Combine(path), logger);

            var maxDepth = crawledLog.SchedulerCrawlStage.GetMaxCrawlDepth();
            var crawlCounts = _.Session.Query(new CrawlLogCountsQuery(maxDepth));

            crawledLog.Init(crawlCounts);

            crawledLog.UrlsPerSecond = 5;


            // GetRequiredService throws if no IConnectionStringBuilder is registered in the static
            // service collection.
            var connectionStringBuilder = StaticServiceProvider.ServiceCollection
                .GetRequiredService<IConnectionStringBuilder>();
            using var conn = SqliteDatabaseHelper.OpenReadConnection(connectionStringBuilder.ReadOnly(path), logger);

            var toCrawlCounts = conn.RunQuery(new GetPageToCrawlCountsQuery(), logger);
            // Scheduled comes from the remaining value of the page-to-crawl query, not from the
            // counts passed to Init.
            crawledLog.Scheduled = toCrawlCounts.Remaining;

            return crawledLog;
        }

        /// <summary>
        /// Checks the phases in a fixed order (Web, XmlSitemap, UrlList, GoogleAnalytics,
        /// GoogleSearchConsole) and returns the first phase that is enabled and whose progress is
        /// not Complete. A null WebsiteAuditProgress counts as nothing completed. Example: if the
        /// website and sitemap crawls are enabled, Crawl is Complete and XmlSitemaps is not, the
        /// result is XmlSitemap.
        /// </summary>
        private static SchedulerCrawlStage CurrentCrawlDepth(CrawledLogFactoryOptions options)
        {
            // start at the earliest configured phase, and zip thru into later phases once they've completed
            if (options.CrawlWebsite)
            {
                if (options.WebsiteAuditProgress == null
                    || options.WebsiteAuditProgress.Crawl != WebsiteAuditProgressState.Complete)
                {
                    return SchedulerCrawlStage.Web;
                }
            }

            if (options.CrawlSitemaps)
            {
                if (options.WebsiteAuditProgress == null ||
                    options.WebsiteAuditProgress.XmlSitemaps != WebsiteAuditProgressState.Complete)
                {
                    return SchedulerCrawlStage.XmlSitemap;
                }
            }

            // Url lists and bulk pasted URLs share one stage and one progress field.
            if (options.CrawlUrlList || options.CrawlBulkUrls)
            {
                if (options.WebsiteAuditProgress == null || options.WebsiteAuditProgress.UrlList != WebsiteAuditProgressState.Complete)
                {
                    return SchedulerCrawlStage.UrlList;
                }
            }

            if (options.CrawlGoogleAnalytics)
            {
                if (options.WebsiteAuditProgress == null
                    || options.WebsiteAuditProgress.GoogleAnalytics != WebsiteAuditProgressState.Complete)
                {
                    return SchedulerCrawlStage.GoogleAnalytics;
                }
            }

            if (options.CrawlGoogleSearchConsole)
            {
                if (options.WebsiteAuditProgress == null || options.WebsiteAuditProgress.GoogleSearchConsole != WebsiteAuditProgressState.Complete)
                {
                    return SchedulerCrawlStage.GoogleSearchConsole;
                }
            }

            // Reached when no phase is enabled or every enabled phase is Complete, and the
            // exception propagates out of Create.
            throw new ArgumentException("No CrawlerPageSchedulerType was found for the WebsiteAuditCrawl");
        }
    }
}
