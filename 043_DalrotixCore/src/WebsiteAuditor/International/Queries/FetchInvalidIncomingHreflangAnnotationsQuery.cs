/*
 * Pages crawled URLs whose InvalidIncomingHreflangCount is positive, ordered by Host then Url, and
 * lists for each one the pages that point to it through an invalid hreflang annotation. The parent
 * query runs once per page of results, and the child query then runs once per returned URL within
 * the same transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchInvalidIncomingHreflangAnnotationsQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchInvalidIncomingHreflangAnnotationsQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query = $"""
                        SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND InvalidIncomingHreflangCount > 0
                        ORDER BY Host, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // With the default pageSize of 50, pageNumber 0 or 1 adds no OFFSET clause, and pageNumber
        // 2 appends OFFSET 50.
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

        // The join runs in the opposite direction to the outgoing queries. The given URL is the
        // annotation's UrlHash, and each returned row is the annotating page, found through
        // ParentUrlHash and limited to annotations with IsValid = 0.
        var childrenHreflangQuery = """
                                    SELECT u.Url, u.Hreflang
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.ParentUrlHash = u.UrlHash
                                    WHERE h.UrlHash = @UrlHash AND h.IsValid = 0
                                    """;
        foreach (var siteHreflang in urls)
        {
            var childrenHreflangUrls = connection.Query<HreflangUrl>(childrenHreflangQuery, new { siteHreflang.UrlHash }, transaction).ToList();

            siteHreflang.ChildrenHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}
