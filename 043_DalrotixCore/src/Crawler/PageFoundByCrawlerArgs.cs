/*
 * Adds an optional ExtractedXmlSitemapUrl to the page crawl starting arguments; the two-argument
 * constructor leaves Url null, so any reader must handle a missing value.
 */
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.Crawler
{
    class PageFoundByCrawlerArgs : PageCrawlStartingArgs
    {
        public ExtractedXmlSitemapUrl Url { get; }

        public PageFoundByCrawlerArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl, ExtractedXmlSitemapUrl url) 
            : base(crawlContext, pageToCrawl)
        {
            Url = url;
        }

        public PageFoundByCrawlerArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl) 
            : base(crawlContext, pageToCrawl)
        {
        }
    }
}
