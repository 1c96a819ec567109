/*
 * Pages crawled URLs whose OutgoingRedirectHreflangCount is positive, ordered by Host then Url,
 * and attaches to each the hreflang targets it annotates whose own CrawlStatus is Redirect, along
 * with each redirect's destination and status. Parents map to RedirectHreflangUrl and children to
 * RedirectUrl, both declared here. Execute runs one paged parent query, then one child query per
 * parent in the same transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchRedirectHreflangAnnotationQuery : IDatabaseQuery<List<RedirectHreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchRedirectHreflangAnnotationQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<RedirectHreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string query = $"""
                        SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingRedirectHreflangCount > 0
                        ORDER BY Host, Url
                        LIMIT {_pageSize}
                        """;
        int offset = 0;
        // pageNumber 0 and 1 both start at row 0, and pageNumber 3 with pageSize 20 appends OFFSET
        // 40.
        if (_pageNumber > 0)
        {
            offset = (_pageNumber - 1) * _pageSize;
        }
        if (offset > 0)
        {
            query += $" OFFSET {offset}";
        }

        var urls = connection.Query<RedirectHreflangUrl>(
            query, 
            transaction: transaction).ToList();

        // The aliases rename columns to the RedirectUrl property names so that Dapper can map
        // them. The Hreflang returned is the annotation's UrlHreflang, not the target's own
        // Hreflang column.
        var childrenHreflangQuery = """
                                    SELECT u.Url, h.UrlHreflang as Hreflang, u.HttpStatus, u.RedirectUrl as RedirectedUrl, u.RedirectUrlStatusCode as RedirectedUrlHttpStatus
                                    FROM UrlResource u
                                    JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                    WHERE h.ParentUrlHash = @UrlHash AND u.CrawlStatus = @CrawlStatus
                                    """;
        foreach (var siteHreflang in urls)
        {
            var childrenHreflangUrls = connection.Query<RedirectUrl>(childrenHreflangQuery, new { siteHreflang.UrlHash, CrawlStatus = CrawlStatus.Redirect}, transaction).ToList();

            // RedirectHreflangUrls is created in the parameterless constructor, so the list is
            // non-null on rows that Dapper builds.
            siteHreflang.RedirectHreflangUrls.AddRange(childrenHreflangUrls);
        }
        
        return urls;
    }
}

public sealed record RedirectHreflangUrl
{
    public string Url { get; set; }
    
    [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
    public long UrlHash { get; set; }
    public string Host { get; set; }
    public string Hreflang { get; set; }
    public List<RedirectUrl> RedirectHreflangUrls { get; set; }

    public RedirectHreflangUrl()
    {
        RedirectHreflangUrls = new List<RedirectUrl>();
    }
}

/// <summary>
/// Holds one redirecting hreflang target: its URL, the annotation's hreflang value, its own status
/// and where it redirects, with both statuses stored as strings.
/// </summary>
public sealed record RedirectUrl
{
    public string Url { get; set; }
    public string RedirectedUrl { get; set; }
    public string RedirectedUrlHttpStatus { get; set; }
    public string HttpStatus { get; set; }
    public string Hreflang { get; set; }
}
