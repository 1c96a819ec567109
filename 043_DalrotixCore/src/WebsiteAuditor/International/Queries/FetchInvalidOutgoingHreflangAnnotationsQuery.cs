/*
 * Pages crawled URLs whose InvalidOutgoingHreflangCount is positive, ordered by Host then Url, and
 * attaches to each the hreflang targets it annotates that are marked invalid. Execute reads one
 * page of parents, then issues one child query per parent in the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchInvalidOutgoingHreflangAnnotationsQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchInvalidOutgoingHreflangAnnotationsQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query = $"""
                        SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND InvalidOutgoingHreflangCount > 0
                        ORDER BY Host, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // The offset is (pageNumber - 1) * pageSize, so pageNumber 0 and 1 both read the first
        // page, and pageNumber 4 with size 25 skips 75 rows.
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

        // Here the given URL is the annotation's ParentUrlHash and each returned row is its
        // target, filtered to annotations with IsValid = 0. Only Url and Hreflang are selected, so
        // other child properties keep their defaults.
        var childrenHreflangQuery = """
                                    SELECT u.Url, u.Hreflang
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                    WHERE h.ParentUrlHash = @UrlHash AND h.IsValid = 0
                                    """;
        foreach (var siteHreflang in urls)
        {
            var childrenHreflangUrls = connection.Query<HreflangUrl>(childrenHreflangQuery, new { siteHreflang.UrlHash }, transaction).ToList();

            siteHreflang.ChildrenHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}
