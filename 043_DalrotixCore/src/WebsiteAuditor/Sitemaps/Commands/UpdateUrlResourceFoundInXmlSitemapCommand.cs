/*
 * Marks the UrlResource row whose UrlHash equals the page's UriHash as found in a sitemap and
 * records that sitemap's URL hash, inside the caller's transaction.
 */
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class UpdateUrlResourceFoundInXmlSitemapCommand : DatabaseCommandBase
{
    private readonly long _websiteAuditCrawlId;
    private readonly PageToCrawl _pageToCrawl;

    public UpdateUrlResourceFoundInXmlSitemapCommand(long websiteAuditCrawlId, PageToCrawl pageToCrawl)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _pageToCrawl = pageToCrawl;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // If no row has this hash, the UPDATE changes nothing and raises no error.
        connection.Execute(@"UPDATE UrlResource SET FoundInSitemap = 1, SitemapUrlHash = @SitemapUrlHash WHERE UrlHash = @UrlHash",
            new { UrlHash = _pageToCrawl.UriHash, SitemapUrlHash = _pageToCrawl.SitemapUrlHash },
            transaction);
    }
}
