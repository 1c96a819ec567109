/*
 * Computes crawl progress figures from a SQLite crawl database, running every query on the
 * caller's connection and transaction. Execute first checks that the PageToCrawl table exists and
 * returns a fresh CrawlCounts if it does not. Otherwise it counts pending pages, optionally
 * narrowed to one depth band chosen from the constructor's depth, then counts crawled resources,
 * crawled and scheduled HTML pages, and totals per crawl status. When anything has been crawled,
 * it also builds a list of the 50 newest log entries from pooled items.
 */
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class CrawlLogCountsQuery : IDatabaseQuery<CrawlCounts>
    {
        /// <summary>
        /// Selects the depth band for the pending count; zero or a negative value leaves that count
        /// unfiltered.
        /// </summary>
        private readonly int _maximumDepth;

        public CrawlLogCountsQuery(int maximumDepth)
        {
            _maximumDepth = maximumDepth;
        }

        public CrawlCounts Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
        {
            var phpsSearch = " SELECT coalesce(COUNT(0), 0) FROM PageToCrawl ";

            var counts = new CrawlCounts();

            // Reading sqlite_master first means the counts below never query a missing table; on a
            // new database every count keeps its default.
            var tableExists = connection.ExecuteScalar<long>("SELECT COUNT(0) FROM sqlite_master WHERE type = 'table' AND name = 'PageToCrawl'", transaction: transaction) > 0L;

            if (tableExists is false)
            {
                return counts;
            }

            var minDepth = 0;
            var maxDepth = 0;
            var where = string.Empty;
            // Each known default depth counts rows from that depth up to, but not including, the
            // next default depth. The URL list depth has no upper bound, and any other positive
            // value counts only depths below the sitemap depth. For example, DefaultMobileDepth
            // gives MinDepth = DefaultMobileDepth and MaxDepth = DefaultUrlListDepth.
            if (_maximumDepth > 0)
            {
                if (_maximumDepth == PageToCrawl.DefaultSitemapDepth)
                {
                    where += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    minDepth = PageToCrawl.DefaultSitemapDepth;
                    maxDepth = PageToCrawl.DefaultGoogleAnalyticsDepth;
                }
                else if (_maximumDepth == PageToCrawl.DefaultGoogleAnalyticsDepth)
                {
                    where += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    minDepth = PageToCrawl.DefaultGoogleAnalyticsDepth;
                    maxDepth = PageToCrawl.DefaultGoogleSearchConsoleDepth;
                }
                else if (_maximumDepth == PageToCrawl.DefaultGoogleSearchConsoleDepth)
                {
                    where += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    minDepth = PageToCrawl.DefaultGoogleSearchConsoleDepth;
                    maxDepth = PageToCrawl.DefaultMobileDepth;
                }
                else if (_maximumDepth == PageToCrawl.DefaultMobileDepth)
                {
                    where += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    minDepth = PageToCrawl.DefaultMobileDepth;
                    maxDepth = PageToCrawl.DefaultUrlListDepth;
                }
                else if (_maximumDepth == PageToCrawl.DefaultUrlListDepth)
                {
                    where += " CrawlDepth >= @MinDepth";
                    minDepth = PageToCrawl.DefaultUrlListDepth;
                }
                else
                {
                    where += " CrawlDepth < @MaxDepth";
                    maxDepth = PageToCrawl.DefaultSitemapDepth;
                }
                // The fragment already starts with a space, so the text after WHERE stays
                // separated.
                phpsSearch += $" WHERE {where}";
            }

            // Both parameters are always passed; whichever one the chosen filter does not
            // reference keeps its zero value.
            counts.Remaining = connection.ExecuteScalar<int>(phpsSearch, param: new { MinDepth = minDepth, MaxDepth = maxDepth }, transaction: transaction);

            counts.Crawled = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource", transaction: transaction);

            // One source list is shared by the crawled and scheduled HTML counts, and Dapper
            // expands IN @HtmlSources into one parameter per element.
            var htmlSources = UriSourceExtensions.HtmlSources();

            var htmlSearch = "SELECT coalesce(COUNT(0), 0) FROM UrlResource WHERE UrlType = 0 AND UrlSource IN @HtmlSources";
            counts.HtmlPagesCrawled = connection.ExecuteScalar<int>(htmlSearch, new { HtmlSources = htmlSources }, transaction: transaction);

            var schedSearch = "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE IsInternal = 1 AND Source IN @HtmlSources";
            counts.HtmlPagesScheduled = connection.ExecuteScalar<int>(schedSearch, new { HtmlSources = htmlSources }, transaction: transaction);

            // With nothing crawled, the status totals keep their defaults and Items is not
            // assigned here.
            if (counts.Crawled > 0 is true)
            {
                foreach (var countItem in connection.Query<CrawlStatusCount>("SELECT CrawlStatus, COUNT(0) as Urls FROM UrlResource GROUP BY CrawlStatus", transaction: transaction))
                {
                    // GROUP BY yields one row per status, so each field is set at most once;
                    // statuses without a case are ignored.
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

                // Descending Id returns the most recently stored rows. The alias maps
                // TimeToFirstByte onto the RequestTime property.
                var logSearch = "SELECT Url, CrawlStatus, Depth, HttpStatus, ContentType, IndexableStatus, TimeToFirstByte AS RequestTime, UrlSource FROM UrlResource ORDER BY Id DESC LIMIT 50";
                var logAdd = connection.Query<CrawledItem>(logSearch, transaction: transaction);
                counts.Items = new List<CrawledLogItem>(50);

                foreach (var logItem in logAdd)
                {
                    // Pooled objects may carry values from an earlier use, so every field set
                    // below is overwritten before the item is added.
                    var logItemFromPool = ObjectPoolRegistry.CrawledLogItemPool.Get();
                    logItemFromPool.Url = logItem.Url;
                    // Enum and status values become strings and are passed through SplitCamelCase
                    // for display; HttpStatus is formatted with the invariant culture first.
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
