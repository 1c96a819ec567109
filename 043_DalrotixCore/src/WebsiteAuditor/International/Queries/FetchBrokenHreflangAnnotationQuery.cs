/*
 * Pages through crawled URLs whose OutgoingBrokenHreflangCount is above zero, ordered by host and
 * URL. For each URL in the page it runs a second query listing the annotated target URLs whose
 * crawl status and HTTP status mark them as broken. This issues one query per returned row in
 * addition to the page query.
 */
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class FetchBrokenHreflangAnnotationQuery : IDatabaseQuery<List<BrokenHreflangUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchBrokenHreflangAnnotationQuery(int pageNumber = 0, int pageSize = 50)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<BrokenHreflangUrl> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // The page size goes straight into the SQL text, while the per-URL hash in the second
        // query is passed as a parameter.
        var brokenHreflangSql = $@"SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingBrokenHreflangCount > 0
                        ORDER BY Host, Url
                        LIMIT {_pageSize}";

        var offset = 0;
        // Page numbers 0 and 1 both return the first page. Page 3 with size 50 gives offset (3 -
        // 1) * 50 = 100.
        if (_pageNumber > 0)
        {
            offset = (_pageNumber - 1) * _pageSize;
        }

        if (offset > 0)
        {
            brokenHreflangSql += $" OFFSET {offset}";
        }

        var result = connection.Query<BrokenHreflangUrl>(brokenHreflangSql, transaction: transaction).AsList();

        // Joins each annotation to the UrlResource row of its target by hash. It keeps targets
        // whose status is not 200 and whose crawl status is outside the listed values.
        var brokenUrlsSql = @"SELECT u.Url, h.UrlHreflang as Hreflang, u.HttpStatus
                                FROM UrlResource u
                                JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                WHERE h.ParentUrlHash = @UrlHash AND u.CrawlStatus NOT IN (1, 2, 7) AND u.HttpStatus != 200";

        foreach (var brokenHreflangUrl in result)
        {
            var brokenUrls = connection.Query<BrokenUrl>(brokenUrlsSql, new { brokenHreflangUrl.UrlHash }, transaction: transaction).AsList();

            brokenHreflangUrl.BrokenHreflangUrls.AddRange(brokenUrls);
        }

        return result;
    }
}

public sealed record BrokenHreflangUrl
{
    public string Url { get; set; }

    /// <summary>
    /// The hash is written to JSON as a string through LongToStringConverter.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public string Host { get; set; }

    public string Hreflang { get; set; }

    public List<BrokenUrl> BrokenHreflangUrls { get; set; }

    /// <summary>
    /// The list starts empty so Execute can append to it directly; a URL with no matching targets
    /// keeps an empty list.
    /// </summary>
    public BrokenHreflangUrl()
    {
        BrokenHreflangUrls = new List<BrokenUrl>();
    }
}

public sealed record BrokenUrl
{
    public string Url { get; set; } 

    public string HttpStatus { get; set; }

    public string Hreflang { get; set; }
}
