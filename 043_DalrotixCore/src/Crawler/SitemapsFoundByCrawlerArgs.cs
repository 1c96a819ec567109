/*
 * Carries the XML sitemaps a crawler found, together with the crawl context passed to the
 * CrawlArgs base.
 */
using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.Crawler
{
    class SitemapsFoundByCrawlerArgs : CrawlArgs
    {
        public List<ExtractedXmlSitemap> XmlSitemaps { get; }

        public SitemapsFoundByCrawlerArgs(CrawlContext crawlContext, List<ExtractedXmlSitemap> xmlSitemaps) : base(crawlContext)
        {
            // Stores the list reference it receives; a change to that list is visible through this
            // property.
            this.XmlSitemaps = xmlSitemaps;
        }
    }
}
