/*
 * Lists the URLs an audit did not crawl, each labelled with where it came from and why it was
 * skipped. Three reads run on the caller's connection and transaction. The first finds URL
 * resources marked Disallowed. The second finds pages still waiting in the crawl queue. The third
 * finds sitemap URLs that have no crawl status. Queued and sitemap entries take the crawl's stop
 * reason, while disallowed ones get the fixed reason "Disallowed". The merged list is sorted by
 * URL, and duplicates are not removed, so a URL found in more than one read appears more than
 * once.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public sealed class UncrawledUrlsQuery(WebsiteAuditCrawl websiteAuditCrawl) : IDatabaseQuery<List<UncrawledUrlsQuery.UncrawledUrl>>
{
    public List<UncrawledUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var uncrawledUrls = new List<UncrawledUrl>();
        
        // Only Url and UrlSource are selected, so every other UrlResource property is left at its
        // default on the mapped objects.
        var disallowedUrlResources = connection.Query<UrlResource>("SELECT Url, UrlSource FROM UrlResource WHERE IndexableStatus = @IndexableStatus", new { IndexableStatus = IndexableStatus.Disallowed }, transaction).ToList();
        
        foreach (var disallowed in disallowedUrlResources)
        {
            // A null UrlSource becomes the enum's zero value before mapping. Unless that value is
            // one of the members GetSource checks, it is labelled "Crawler".
            string source = GetSource(disallowed.UrlSource ?? default(UriSource));
            uncrawledUrls.Add(new UncrawledUrl
            {
                Url = disallowed.Url,
                Source = source,
                Reason = "Disallowed"
            });
        }
        
        var queuedUrls = connection.Query<PageToCrawl>("SELECT Url, Source FROM PageToCrawl", new { }, transaction).ToList();
        
        foreach (var queuedUrl in queuedUrls)
        {
            string source = GetSource(queuedUrl.Source);
            uncrawledUrls.Add(new UncrawledUrl
            {
                Url = queuedUrl.Url,
                Source = source,
                Reason = websiteAuditCrawl.StoppedReason
            });
        }
        
        // A NULL CrawlStatus marks a sitemap URL that never got a crawl result. All such URLs are
        // labelled "XML Sitemap".
        var queuedXmlUrls = connection.Query<string>("SELECT Url FROM XmlSitemapUrl WHERE CrawlStatus IS NULL", new { }, transaction).ToList();

        foreach (var queuedXmlUrl in queuedXmlUrls)
        {
            string source = GetSource(UriSource.XMLSitemap);
            uncrawledUrls.Add(new UncrawledUrl
            {
                Url = queuedXmlUrl,
                Source = source,
                Reason = websiteAuditCrawl.StoppedReason
            });
        }
        
        // OrderBy is a stable sort, so equal URLs keep their insertion order: disallowed first,
        // then queued, then sitemap. Strings are compared with the default culture-aware comparer.
        return uncrawledUrls.OrderBy(u => u.Url).ToList();
    }

    /// <summary>
    /// Maps a source to a display label. Both XMLSitemap and XMLSitemapHreflang map to "XML
    /// Sitemap", and every member not listed, for example a plain crawl discovery, falls through to
    /// "Crawler".
    /// </summary>
    private string GetSource(UriSource source)
    {
        if (source is UriSource.XMLSitemap or UriSource.XMLSitemapHreflang)
        {
            return "XML Sitemap";
        }

        if (source is UriSource.GoogleAnalytics)
        {
            return "Google Analytics";
        }

        if (source is UriSource.GoogleSearchAnalytics)
        {
            return "Google Search Analytics";
        }

        if (source is UriSource.UrlList)
        {
            return "URL List";
        }

        return "Crawler";
    }

    /// <summary>
    /// A record, so two entries with the same Url, Source and Reason compare equal. The query
    /// itself does not deduplicate them.
    /// </summary>
    public sealed record UncrawledUrl
    {
        public string Url { get; set; }
        public string Source { get; set; }
        public string Reason { get; set; }
    }

}
