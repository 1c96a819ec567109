/*
 * Fills the crawl-related fields of the shared _statistics object with counts and a maximum read
 * from the UrlResource and PageToCrawl tables. CrawlData runs one scalar query per field through
 * ExecuteScalarSafeTimed, passing enum values as named parameters, and writes each result straight
 * into _statistics. The uncrawled total is derived in C# from two counts rather than queried
 * directly.
 */
namespace Dalrotix.Core.Hints.Queries;

using System.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;

internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
{

    private void CrawlData(IDbConnection connection)
    {
        // The deepest crawl depth recorded across all stored URLs.
        _statistics.Depth = connection.ExecuteScalarSafeTimed<int>("SELECT Max(Depth) FROM UrlResource");

        _statistics.ScheduledCount = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM PageToCrawl");
        _statistics.TotalUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource");
        // Here "crawled" is judged by IndexableStatus, not CrawlStatus: every row whose
        // IndexableStatus is anything other than Disallowed counts.
        _statistics.CrawledUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE IndexableStatus <> @IndexableStatus", new
            {
                IndexableStatus = IndexableStatus.Disallowed
            });

        // One count per CrawlStatus value; a row with a status not listed below falls into none of
        // these counts.
        _statistics.CrawledSuccessUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Success
            });
        _statistics.CrawledNotFoundUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.NotFound
            });
        _statistics.CrawledRedirectedUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Redirect
            });
        _statistics.CrawledTimedOutUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Timeout
            });
        _statistics.CrawledDisallowedUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Disallowed
            });
        _statistics.CrawledForbiddenUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Forbidden
            });
        _statistics.CrawledErrorUrls = connection
            .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = @CrawlStatus", new
            {
                CrawlStatus = CrawlStatus.Error
            });

        // Complements the CrawledUrls query, so the two together split UrlResource by
        // IndexableStatus, apart from any NULL values, which SQL's = and <> both skip.
        var disallowed = connection
        .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE IndexableStatus = @IndexableStatus", new
        {
            IndexableStatus = IndexableStatus.Disallowed
        });

        var scheduled = connection
        .ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM PageToCrawl");

        // For example, 3 disallowed rows plus 5 scheduled pages gives 8 uncrawled URLs.
        _statistics.UncrawledUrls = disallowed + scheduled;
    }
}
