/*
 * Carries the XML sitemap URLs a crawler found, together with the crawl context passed to the
 * CrawlArgs base.
 */
using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.Crawler
{
    class SitemapUrlsFoundByCrawlerArgs : CrawlArgs
    {
        public List<ExtractedXmlSitemapUrl> XmlSitemapUrls { get; }

        public SitemapUrlsFoundByCrawlerArgs(CrawlContext crawlContext, List<ExtractedXmlSitemapUrl> xmlSitemapUrls) : base(crawlContext)
        {
            // Stores the list reference it receives; a change to that list is visible through this
            // property.
            XmlSitemapUrls = xmlSitemapUrls;
        }
    }
}
