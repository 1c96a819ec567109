/*
 * Lists crawled URLs flagged HasCanonicalOutgoingHreflang one page at a time, using the same
 * page-number and offset scheme as the broken-hreflang query. For each URL it then loads the
 * annotated targets whose indexability is one of the four canonicalized statuses. These targets
 * are attached as child HreflangUrl entries.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchCanonicalizedOutgoingHreflangQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchCanonicalizedOutgoingHreflangQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // The first sort key is a boolean, so rows with a null or empty Hreflang sort after the
        // others, since false orders before true. The rest are ordered by Hreflang, then Url.
        var brokenHreflangSql = $@"SELECT Url, UrlHash, Host, HreflangFoundInPage, HreflangFoundInHttpHeader, HreflangFoundInSitemap, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND HasCanonicalOutgoingHreflang = 1
                        ORDER BY Hreflang IS NULL OR Hreflang = '', Hreflang, Url
                        LIMIT {_pageSize}";

        var offset = 0;
        if (_pageNumber > 0)
        {
            // Page numbers 0 and 1 both map to offset 0, so no OFFSET clause is added. Page 2 with
            // size 50 skips 50 rows.
            offset = (_pageNumber - 1) * _pageSize;
        }

        if (offset > 0)
        {
            brokenHreflangSql += $" OFFSET {offset}";
        }

        var result = connection.Query<HreflangUrl>(brokenHreflangSql, transaction: transaction).AsList();

        var hreflangSql = @"SELECT u.Url, u.UrlHash, h.UrlHreflang, u.HttpStatus
                                FROM UrlResource u
                                JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                WHERE h.ParentUrlHash = @UrlHash AND u.IndexableStatus IN @IndexableStatuses";

        // Only targets in one of these canonicalized states are returned as children.
        var statuses = new[]
        {
            Indexability.IndexableStatus.Canonicalized,
            Indexability.IndexableStatus.CanonicalizedNofollow,
            Indexability.IndexableStatus.CanonicalizedNoindexNofollow,
            Indexability.IndexableStatus.CanonicalizedNoindex
        };

        foreach (var hreflangUrl in result)
        {
            // Dapper expands the statuses array into the IN list. The child rows reuse
            // HreflangUrl, so their UrlHreflang and HttpStatus columns map onto whatever
            // properties that type declares.
            var hreflangUrls = connection.Query<HreflangUrl>(hreflangSql, new { hreflangUrl.UrlHash, IndexableStatuses = statuses }, transaction: transaction).AsList();

            hreflangUrl.ChildrenHreflangUrls.AddRange(hreflangUrls);
        }

        return result;
    }
}
