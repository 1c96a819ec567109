/*
 * Fills the shared _statistics object with crawl counts read from the UrlResource and PageToCrawl
 * tables, running one scalar query at a time on the caller's connection.
 */
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Each query is awaited before the next one starts, so the connection runs only one
        /// command at a time. The last line depends on two counts that are set earlier in the
        /// method.
        /// </summary>
        private async Task CrawlData(IDbConnection connection)
        {
            // One parameterized query text serves every per-status count below; only the
            // CrawlStatus value passed in changes.
            const string crawlStatusQuery = "SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus";

            _statistics.Depth = await connection.ExecuteScalarAsync<int>("SELECT Max(Depth) FROM UrlResource").ConfigureAwait(false);
            _statistics.ScheduledCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM PageToCrawl").ConfigureAwait(false);
            _statistics.TotalUrls = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource").ConfigureAwait(false);

            // Filters on IndexableStatus rather than CrawlStatus, so every row except those marked
            // Disallowed for indexability is counted.
            _statistics.CrawledUrls =
                await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource WHERE IndexableStatus <> @IndexableStatus", new {IndexableStatus = IndexableStatus.Disallowed}).ConfigureAwait(false);

            _statistics.CrawledSuccessUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Success}).ConfigureAwait(false);

            _statistics.CrawledNotFoundUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.NotFound}).ConfigureAwait(false);

            _statistics.CrawledRedirectedUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Redirect}).ConfigureAwait(false);

            _statistics.CrawledTimedOutUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Timeout}).ConfigureAwait(false);

            _statistics.CrawledDisallowedUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Disallowed}).ConfigureAwait(false);

            _statistics.CrawledForbiddenUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Forbidden}).ConfigureAwait(false);

            _statistics.CrawledErrorUrls =
                await connection.ExecuteScalarAsync<int>(crawlStatusQuery, new {CrawlStatus = CrawlStatus.Error}).ConfigureAwait(false);

            // Must stay after the disallowed and scheduled counts are read. For example, 3
            // disallowed rows plus 10 scheduled pages give 13.
            _statistics.UncrawledUrls = _statistics.CrawledDisallowedUrls + _statistics.ScheduledCount;
        }
    }
}
