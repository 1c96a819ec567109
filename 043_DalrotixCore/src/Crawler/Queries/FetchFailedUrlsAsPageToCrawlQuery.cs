/*
 * Collects UrlResource rows that need crawling again and returns them as PageToCrawl objects. The
 * first query takes rows whose crawl status is in the failed set, and the second takes rows with
 * no recorded bytes. Results of the two queries are appended in that order without merging.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class FetchFailedUrlsAsPageToCrawlQuery : IDatabaseQuery<List<PageToCrawl>>
    {
        private readonly bool _includeNotFounds;

        public FetchFailedUrlsAsPageToCrawlQuery(bool includeNotFounds)
        {
            _includeNotFounds = includeNotFounds;
        }

        public List<PageToCrawl> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Error, Forbidden and Timeout are always included; NotFound is added only when the
            // constructor flag is true.
            var failedStatuses = new List<CrawlStatus>()
            {
                CrawlStatus.Error,
                CrawlStatus.Forbidden,
                CrawlStatus.Timeout
            };

            if (_includeNotFounds is true)
            {
                failedStatuses.Add(CrawlStatus.NotFound);
            }

            var all = new List<PageToCrawl>();

            // Column aliases match PageToCrawl properties, and UrlType 0 or 3 yields IsInternal 1.
            // A null Depth is replaced by a value chosen from CrawlSource. For example,
            // CrawlSource 2 gives 600000000, the start of a band that CrawlLogCountsQuery counts.
            var search = @"SELECT Url, UrlHash AS UriHash, UrlSource AS Source, ParentUrl,
            CASE UrlType WHEN 0 THEN 1 WHEN 3 THEN 1 ELSE 0 END AS IsInternal,
            CASE WHEN Depth IS NULL THEN
                CASE CrawlSource
                    WHEN 0 THEN 1
                    WHEN 1 THEN 500000000
                    WHEN 2 THEN 600000000
                    WHEN 3 THEN 700000000
                    ELSE 900000000
                END
            ELSE Depth END AS CrawlDepth,
            IsSubDomain, CrawlSource
            FROM UrlResource
            WHERE CrawlStatus IN @status";
            var failedUrlsAsPage = connection.Query<PageToCrawl>(search, new { status = failedStatuses }, transaction: transaction);
            all.AddRange(failedUrlsAsPage);

            // Matches rows with UrlType 0, CrawlStatus 1 and ContentType 1 whose FileByteSize is
            // null or below 1. The column mapping is the same as in the first query, so both
            // results map onto PageToCrawl.
            var emptyResources = @"SELECT Url, UrlHash AS UriHash, UrlSource AS Source, ParentUrl,
            CASE UrlType WHEN 0 THEN 1 WHEN 3 THEN 1 ELSE 0 END AS IsInternal,
            CASE WHEN Depth IS NULL THEN
                CASE CrawlSource
                    WHEN 0 THEN 1
                    WHEN 1 THEN 500000000
                    WHEN 2 THEN 600000000
                    WHEN 3 THEN 700000000
                    ELSE 900000000
                END
            ELSE Depth END AS CrawlDepth,
            IsSubDomain, CrawlSource
            FROM UrlResource
            WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND (FileByteSize IS NULL OR FileByteSize < 1)";
            var failedPages = connection.Query<PageToCrawl>(emptyResources, transaction: transaction);
            all.AddRange(failedPages);

            return all;
        }
    }
}
