/*
 * Builds crawl arguments from a crawl context and a sequence of FoundXmlSitemapUrlResource values,
 * keeping that sequence in a read-only private field.
 */
using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.Crawler
{
    class PagesFoundByCrawlerArgs : CrawlArgs
    {
        readonly IEnumerable<FoundXmlSitemapUrlResource> _urls;


        public PagesFoundByCrawlerArgs(CrawlContext crawlContext, IEnumerable<FoundXmlSitemapUrlResource> urls) 
            : base(crawlContext)
        {
            _urls = urls;
        }
    }
}
