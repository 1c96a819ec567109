/*
 * Loads every hreflang annotation declared by one page, meaning rows whose ParentUrlHash equals
 * the given hash, ordered by target URL. Each row is joined to crawl data for its target and to
 * the sitemap it came from. Dapper maps the columns onto OutgoingHreflangUrl. A pass over the rows
 * then fills Type, SitemapUrl and Host with display values.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class OutgoingHreflangByUrlHashQuery : IDatabaseQuery<List<OutgoingHreflangUrl>>
{
    private readonly long _urlHash;

    public OutgoingHreflangByUrlHashQuery(long websiteAuditCrawlId, long urlHash)
    {
        _urlHash = urlHash;
    }

    public List<OutgoingHreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The LEFT JOINs keep annotations whose target was never crawled or that came from no
        // sitemap. A missing HttpStatus becomes -1, and the bit flags become 'Yes' or 'No'.
        // ha.Type is aliased TypeEnum so that Dapper maps it onto the enum property.
        string query =
            "SELECT\r\n                        xs.SitemapUrl,\r\n                        ha.SitemapUrlHash,\r\n                        ha.Url,\r\n                        u.Host,\r\n                        CASE WHEN u.HttpStatus IS NULL THEN -1 ELSE u.HttpStatus END as HttpStatus,\r\n                        CASE WHEN u.CrawlStatus IS NULL THEN 'Not Crawled' ELSE u.CrawlStatus END as CrawlStatus,\r\n                        CASE WHEN ha.IsValid = 1 THEN 'Yes' ELSE 'No' END as IsValid,\r\n                        CASE WHEN ha.IsReciprocal = 1 THEN 'Yes' ELSE 'No' END as IsReciprocal,\r\n                        ha.UrlHreflang as Hreflang,\r\n                        ha.Type as TypeEnum\r\n                        FROM HreflangAnnotation ha\r\n                        LEFT JOIN UrlResource u ON ha.UrlHash = u.UrlHash\r\n                        LEFT JOIN XmlSitemap xs on ha.SitemapUrlHash = xs.SitemapUrlHash\r\n                        WHERE ha.ParentUrlHash = @UrlHash\r\n                        ORDER BY ha.Url";
        List<OutgoingHreflangUrl> source = connection.Query<OutgoingHreflangUrl>(query, new { UrlHash = _urlHash }, transaction).AsList();
        foreach (OutgoingHreflangUrl item in source)
        {
            // Type is derived from the enum member's name through SplitCamelCase.
            item.Type = item.TypeEnum.ToString().SplitCamelCase();
            if (string.IsNullOrEmpty(item.SitemapUrl))
            {
                item.SitemapUrl = "Not Set";
            }

            // Host is empty when the target has no UrlResource row, so it is taken from the URL
            // itself. new Uri throws if Url is not an absolute URI.
            if (item.Host.IsNullOrEmpty())
            {
                item.Host = new Uri(item.Url).Host;
            }
        }

        return source;
    }
}
