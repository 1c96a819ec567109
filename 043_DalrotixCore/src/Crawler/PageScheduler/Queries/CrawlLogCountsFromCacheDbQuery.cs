/*
 * Builds a crawl log snapshot from the cache database by running two queries on the caller's
 * connection and optional transaction. The first counts UrlResource rows per CrawlStatus and
 * copies each count onto the matching CrawlCounts property. The second reads the 50 rows with the
 * highest Id and turns each one into a pooled log item with display text. The query object keeps
 * no state between calls.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Globalization;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Crawler.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class CrawlLogCountsFromCacheDbQuery : IDatabaseQuery<CrawlCounts>
{
    public CrawlLogCountsFromCacheDbQuery(int maximumDepth)
    {
    }

    public CrawlCounts Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        var result = new CrawlCounts();

        // GROUP BY returns at most one row per status, so each property is set at most once. A
        // status with no rows, or one the switch below does not list, leaves its property at its
        // default.
        var counts = connection.Query<CrawlStatusCount>(
                "SELECT CrawlStatus, COUNT(0) as Urls FROM UrlResource GROUP BY CrawlStatus", transaction: transaction)
            ?? [];

        foreach (var item in counts)
        {
            switch (item.CrawlStatus)
            {
                case CrawlStatus.Success:
                    result.Success = item.Urls;
                    break;
                case CrawlStatus.Redirect:
                    result.Redirect = item.Urls;
                    break;
                case CrawlStatus.NotFound:
                    result.NotFound = item.Urls;
                    break;
                case CrawlStatus.Error:
                    result.Error = item.Urls;
                    break;
                case CrawlStatus.Forbidden:
                    result.Forbidden = item.Urls;
                    break;
                case CrawlStatus.Timeout:
                    result.Timeout = item.Urls;
                    break;
                case CrawlStatus.Disallowed:
                    result.Disallowed = item.Urls;
                    break;
                case CrawlStatus.Excluded:
                    result.Excluded = item.Urls;
                    break;
            }
        }

        // Ordering by Id descending puts the highest Id first, and the log items keep that order.
        var items = connection.Query<CrawledItem>(
            """
            SELECT Url,
                   CrawlStatus,
                   Depth,
                   HttpStatus,
                   ContentType,
                   IndexableStatus,
                   TimeToFirstByte AS RequestTime,
                   UrlSource
            FROM UrlResource
            ORDER BY Id DESC
            LIMIT 50
            """, transaction: transaction) ?? [];

        // The capacity of 50 matches the LIMIT, so the list never has to grow.
        result.Items = new(50);
        
        foreach (var item in items)
        {
            // Items come from a shared pool rather than new allocations. Every field assigned
            // below is overwritten, so none of those values carries over from earlier use.
            var logItem = ObjectPoolRegistry.CrawledLogItemPool.Get();
         
            logItem.Url = item.Url;
            logItem.Status = item.CrawlStatus.ToString().SplitCamelCase();
            logItem.Depth = item.Depth;
            // The invariant culture keeps this text the same whatever the machine's locale is.
            logItem.HttpStatus = item.HttpStatus.ToString(CultureInfo.InvariantCulture).SplitCamelCase();
            logItem.ContentType = item.ContentType.ToString().SplitCamelCase();
            logItem.IndexableStatus = item.IndexableStatus.ToString().SplitCamelCase();
            logItem.RequestTime = item.RequestTime;
            logItem.Source = item.UrlSource;

            result.Items.Add(logItem);
        }

        return result;
    }
}
