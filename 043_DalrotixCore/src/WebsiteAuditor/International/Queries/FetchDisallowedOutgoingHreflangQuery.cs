/*
 * Pages crawled URLs whose HasDisallowedOutgoingHreflang flag is set, then attaches to each the
 * hreflang targets it annotates whose IndexableStatus is Disallowed. Execute reads one page of
 * parent rows, then runs one child query per parent in the same transaction and fills that
 * parent's ChildrenHreflangUrls.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchDisallowedOutgoingHreflangQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchDisallowedOutgoingHreflangQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The first ORDER BY term is a boolean that is false before true, so rows with a non-empty
        // Hreflang sort first; Hreflang and then Url order rows within each group.
        string query = $"""
                        SELECT Url, UrlHash, Host, HreflangFoundInPage, HreflangFoundInHttpHeader, HreflangFoundInSitemap, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND HasDisallowedOutgoingHreflang = 1
                        ORDER BY Hreflang IS NULL OR Hreflang = '', Hreflang, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // Page numbers count from one, and 0 behaves like 1: with pageSize 50, pages 0 and 1 give
        // offset 0 and page 3 gives OFFSET 100.
        if (_pageNumber > 0)
        {
            offset = (_pageNumber - 1) * _pageSize;
        }
        if (offset > 0)
        {
            query += $" OFFSET {offset}";
        }

        var urls = connection.Query<HreflangUrl>(
            query, 
            transaction: transaction).ToList();

        var childrenHreflangQuery = """
                                    SELECT u.Url, u.UrlHash, h.UrlHreflang, u.HttpStatus
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                    WHERE h.ParentUrlHash = @UrlHash AND u.IndexableStatus = @IndexableStatus
                                    """;
        foreach (var siteHreflang in urls)
        {
            // Children are annotations whose ParentUrlHash is this page's hash, which are the
            // targets the page points to, and only targets whose row is Disallowed are kept.
            var childrenHreflangUrls = connection.Query<HreflangUrl>(childrenHreflangQuery, new { siteHreflang.UrlHash, IndexableStatus = IndexableStatus.Disallowed }, transaction).ToList();

            siteHreflang.ChildrenHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}
