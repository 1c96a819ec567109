/*
 * Builds a crawl summary from the UrlResource table alone: the total row count, the count of HTML
 * pages, per-status totals and the 50 most recently added rows as display entries. Every query
 * runs on the caller's connection and transaction. The status totals and log entries are filled
 * only when at least one row exists, so on an empty table Items stays null and every count is
 * zero. It never reads PageToCrawl, so Remaining and HtmlPagesScheduled stay zero, unlike in
 * CrawlLogCountsQuery.
 */
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Uris;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class AuditCrawlCountsQuery : IDatabaseQuery<CrawlCounts>
    {
        public CrawlCounts Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
        {
            var counts = new CrawlCounts();

            counts.Crawled = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource", transaction: transaction);

            // The same source list filters UrlSource here and in the other count queries, so their
            // HTML totals agree.
            var htmlSources = UriSourceExtensions.HtmlSources();

            var htmlSearch = "SELECT coalesce(COUNT(0), 0) FROM UrlResource WHERE UrlType = 0 AND UrlSource IN @HtmlSources";
            counts.HtmlPagesCrawled = connection.ExecuteScalar<int>(htmlSearch, new { HtmlSources = htmlSources }, transaction: transaction);

            if (counts.Crawled > 0 is true)
            {
                // GROUP BY yields one row per status, so each field is set once. Statuses with no
                // rows, or not named in the switch, keep their default of zero.
                foreach (var countItem in connection.Query<CrawlStatusCount>("SELECT CrawlStatus, COUNT(0) as Urls FROM UrlResource GROUP BY CrawlStatus", transaction: transaction))
                {
                    switch (countItem.CrawlStatus)
                    {
                        case CrawlStatus.Success: counts.Success = countItem.Urls; break;
                        case CrawlStatus.Redirect: counts.Redirect = countItem.Urls; break;
                        case CrawlStatus.NotFound: counts.NotFound = countItem.Urls; break;
                        case CrawlStatus.Error: counts.Error = countItem.Urls; break;
                        case CrawlStatus.Forbidden: counts.Forbidden = countItem.Urls; break;
                        case CrawlStatus.Timeout: counts.Timeout = countItem.Urls; break;
                        case CrawlStatus.Disallowed: counts.Disallowed = countItem.Urls; break;
                        case CrawlStatus.Excluded: counts.Excluded = countItem.Urls; break;
                    }
                }

                // Ordering by Id descending and limiting to 50 puts the newest rows first; the
                // list capacity below matches that limit.
                var logSearch = "SELECT Url, CrawlStatus, Depth, HttpStatus, ContentType, IndexableStatus, TimeToFirstByte AS RequestTime, UrlSource FROM UrlResource ORDER BY Id DESC LIMIT 50";
                var logAdd = connection.Query<CrawledItem>(logSearch, transaction: transaction);
                counts.Items = new List<CrawledLogItem>(50);

                foreach (var logItem in logAdd)
                {
                    // Entries come from a shared pool and are filled field by field. Enum values
                    // become display text by splitting their camel-case names.
                    var logItemFromPool = ObjectPoolRegistry.CrawledLogItemPool.Get();
                    logItemFromPool.Url = logItem.Url;
                    logItemFromPool.Status = logItem.CrawlStatus.ToString().SplitCamelCase();
                    logItemFromPool.Depth = logItem.Depth;
                    logItemFromPool.HttpStatus = logItem.HttpStatus.ToString(CultureInfo.InvariantCulture).SplitCamelCase();
                    logItemFromPool.ContentType = logItem.ContentType.ToString().SplitCamelCase();
                    logItemFromPool.IndexableStatus = logItem.IndexableStatus.ToString().SplitCamelCase();
                    logItemFromPool.RequestTime = logItem.RequestTime;
                    logItemFromPool.Source = logItem.UrlSource;
                    counts.Items.Add(logItemFromPool);
                }
            }

            return counts;
        }
    }
}
