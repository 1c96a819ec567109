/*
 * Pages URLs flagged with ContainsDuplicateIncomingHreflangAnnotations, ordered by Host then Url,
 * and attaches to each every page that annotates it. Unlike the other listing queries here, the
 * parent filter checks only that flag, with no UrlType, CrawlStatus or ContentType condition.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchUrlsWithDuplicateIncomingHreflangQuery : IDatabaseQuery<List<DuplicateIncomingHreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchUrlsWithDuplicateIncomingHreflangQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateIncomingHreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query = $"""
                        SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE ContainsDuplicateIncomingHreflangAnnotations = 1
                        ORDER BY Host, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // The offset is (pageNumber - 1) * pageSize and is appended only when positive, so pages 0
        // and 1 both read the first rows.
        if (_pageNumber > 0)
        {
            offset = (_pageNumber - 1) * _pageSize;
        }
        if (offset > 0)
        {
            query += $" OFFSET {offset}";
        }

        var urls = connection.Query<DuplicateIncomingHreflangUrl>(
            query, 
            transaction: transaction).ToList();

        // The given URL is matched as the annotation's UrlHash, and each returned row is the
        // annotating parent. No IsValid filter applies, so a parent that annotates the page more
        // than once appears once per annotation row.
        var childrenHreflangQuery = """
                                    SELECT u.Url, u.Hreflang
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.ParentUrlHash = u.UrlHash
                                    WHERE h.UrlHash = @UrlHash
                                    """;
        foreach (var siteHreflang in urls)
        {
            var childrenHreflangUrls = connection.Query<IncomingHref>(childrenHreflangQuery, new { siteHreflang.UrlHash }, transaction).ToList();

            siteHreflang.IncomingHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}
