/*
 * Builds one multi-statement SQL batch returning, in order: crawled HTML count, scheduled internal
 * HTML count, PageToCrawl rows in the stage's depth range, total UrlResource rows, and a limited
 * page of those PageToCrawl rows. The results are read in that same order into PagesToCrawl.
 * SchedulerCrawlStageHelper supplies the depth range from the start depth, and the FIFO flag or
 * the depth chooses between Id and depth ordering.
 */
using Dalrotix.Common.Extensions;
using System.Data;
using System.Text;
using Dapper;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.Queries;

public sealed class FetchPagesToCrawlQuery : IDatabaseQuery<PagesToCrawl>
{
    private static readonly string MinDepthsSql = " CrawlDepth >= @MinDepth ";
    private static readonly string MaxDepthsSql = " CrawlDepth < @MaxDepth ";
    private static readonly string MinMaxDepthsSql = " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth ";
    private static readonly string SqlPart1 = "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE ";
    private static readonly string SqlPart2 = "SELECT coalesce(COUNT(0), 0) FROM UrlResource;";
    private static readonly string SqlPart3 = "SELECT * FROM PageToCrawl WHERE ";
    private static readonly string CrawledHtmlSql =
        "SELECT coalesce(COUNT(0), 0) FROM UrlResource WHERE UrlType = 0 AND UrlSource IN @HtmlSources;";

    private static readonly string ScheduledHtmlSql =
        "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE IsInternal = 1 AND Source IN @HtmlSources;";

    private static readonly string SqlOrderById = " ORDER BY Id ASC LIMIT ";
    private static readonly string SqlOrderByDepth = " ORDER BY CrawlDepth ASC, Id ASC LIMIT ";

    private readonly int _startCrawlDepth;
    private readonly bool _firstInFirstOut;
    private readonly int _urlsPerSecond;
    /// <summary>
    /// Bound as the IN list parameter for both HTML count statements.
    /// </summary>
    private readonly List<UriSource> _htmlSources = UriSourceExtensions.HtmlSources();

    public FetchPagesToCrawlQuery(int startCrawlDepth, bool firstInFirstOut, int urlsPerSecond)
    {
        _startCrawlDepth = startCrawlDepth;
        _firstInFirstOut = firstInFirstOut;
        _urlsPerSecond = urlsPerSecond;
    }

    public PagesToCrawl Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var (minDepth, maxDepth) = SchedulerCrawlStageHelper.MinAnMaxDepthRange(_startCrawlDepth);

        // A min of 0 leaves only the upper bound, a max of 0 leaves only the lower bound, and
        // otherwise both bounds apply.
        var depthsSql = minDepth == 0
            ? MaxDepthsSql
            : maxDepth == 0
                ? MinDepthsSql
                : MinMaxDepthsSql;

        PagesToCrawl result = new PagesToCrawl();
        // The pooled builder is returned in the finally block even when the query throws.
        StringBuilder sb = ObjectPools.StringBuilderPool.Get();

        try
        {
            sb.Append(CrawledHtmlSql);
            sb.Append(ScheduledHtmlSql);

            sb.Append(SqlPart1);
            sb.Append(depthsSql);
            sb.Append(';');

            sb.Append(SqlPart2);
            sb.Append(SqlPart3);
            sb.Append(depthsSql);

            // A rate of zero or less counts as 5, giving 250; a rate of 20 gives 1000; a rate of
            // 200 gives 10000, which is capped at 5000.
            long limit = ((_urlsPerSecond <= 0 ? 5 : _urlsPerSecond) * 50L);
            if (limit > 5000)
                limit = 5000;

            // FIFO mode, or a start depth beyond DefaultSitemapDepth, orders by Id alone;
            // otherwise shallower depths come first.
            if (_firstInFirstOut || _startCrawlDepth > PageToCrawl.DefaultSitemapDepth)
                sb.Append(SqlOrderById);
            else
                sb.Append(SqlOrderByDepth);

            // The limit is appended as a literal, not a parameter; it is a computed number.
            sb.Append(limit);
            sb.Append(';');

            using var multiResult = connection.QueryMultiple(sb.ToString(),
                new { MinDepth = minDepth, MaxDepth = maxDepth, HtmlSources = _htmlSources }, transaction);

            // The reads must follow the order the statements were appended; the scheduled HTML
            // count ignores the depth range.
            result.HtmlPagesCrawled = multiResult.ReadFirstOrDefault<int>();
            result.HtmlPagesRemaining = multiResult.ReadFirstOrDefault<int>();
            result.Remaining = multiResult.ReadFirstOrDefault<int>();
            result.Crawled = multiResult.ReadFirstOrDefault<int>();
            result.Pages = multiResult.Read<PageToCrawl>().ToList();
        }
        finally
        {
            ObjectPools.Return(sb);
        }

        // Runs after the builder has been returned, on the fully read page list.
        InitPageUris(result);

        return result;
    }

    /// <summary>
    /// We have optimised the PageToCrawl entity so that the Uri and UriHash are lazy initialized. 
    /// We are using Dapper to parse the SQL results - this means that the UriHash here is being used to initialize the Uri,
    /// When it really doesn't need to be. See LAZY_INIT_PAGETOCRAWL_URI for more details. 
    /// This small change also requires us to re-instate the UriHash if needed further downstream.  
    /// </summary>
    private static void InitPageUris(PagesToCrawl pagesToCrawl)
    {
        foreach (var page in pagesToCrawl.Pages)
        {
            page.FillUrisAndUriHashes();
        }
    }
}
