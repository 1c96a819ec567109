/*
 * Pages crawled URLs flagged with HasNoindexedOutgoingHreflang and attaches to each the hreflang
 * targets it annotates whose IndexableStatus is one of four noindex variants. Parents come from
 * one paged query that puts rows with an annotation first, and each parent then triggers its own
 * child query in the same transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchNoindexedOutgoingHreflangQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchNoindexedOutgoingHreflangQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The first ORDER BY term is a boolean, so rows with a non-empty Hreflang come before null
        // or empty ones; Hreflang and then Url order rows within each group.
        string query = $"""
                        SELECT Url, UrlHash, Host, HreflangFoundInPage, HreflangFoundInHttpHeader, HreflangFoundInSitemap, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND HasNoindexedOutgoingHreflang = 1
                        ORDER BY Hreflang IS NULL OR Hreflang = '', Hreflang, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // Pages 0 and 1 both map to offset 0, and page 2 with the default size of 50 maps to
        // OFFSET 50.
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

        // Dapper expands IN @IndexableStatuses into one parameter per array element, so the
        // statuses must be passed as a collection rather than a single value.
        var childrenHreflangQuery = """
                                    SELECT u.Url, u.UrlHash, h.UrlHreflang, u.HttpStatus
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                    WHERE h.ParentUrlHash = @UrlHash AND u.IndexableStatus IN @IndexableStatuses
                                    """;
        
        // The array is built once outside the loop and reused for every parent's child query, so
        // adding a status here widens which targets are attached.
        IndexableStatus[] noindexedStatuses =
        [
            IndexableStatus.Noindex,
            IndexableStatus.NoindexNofollow,
            IndexableStatus.CanonicalizedNoindexNofollow,
            IndexableStatus.CanonicalizedNoindex
        ];

        foreach (var siteHreflang in urls)
        {
            var childrenHreflangUrls = connection.Query<HreflangUrl>(childrenHreflangQuery, new { siteHreflang.UrlHash, IndexableStatuses = noindexedStatuses}, transaction).ToList();

            siteHreflang.ChildrenHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}
