/*
 * Decides whether to crawl a page, follow its links, download its content or recrawl it, returning
 * a CrawlDecision each time. It also records errors and blocks for external hosts.
 */
namespace Dalrotix.Core.Crawler
{
    internal interface ICrawlDecisionMaker
    {
        void Clear();

        /// <summary>
        /// An external host error can be recorded from a crawled page or directly from a host name.
        /// </summary>
        void AddExternalHostError(CrawledPage crawledPage);

        void AddExternalHostError(string host);

        void AddExternalHostBlock(string host);

        bool CanStillCrawlExternalPage(PageToCrawl pageToCrawl);
        
        CrawlDecision ShouldCrawlPage(CrawledPage crawledPage, PageToCrawl pageToCrawl, CrawlContext crawlContext);
        
        CrawlDecision ShouldCrawlPageLinks(CrawledPage crawledPage, CrawlContext crawlContext);
        
        CrawlDecision ShouldDownloadPageContent(CrawledPage crawledPage, CrawlContext crawlContext);

        CrawlDecision ShouldRecrawlPage(CrawledPage crawledPage, CrawlContext crawlContext);
    }
}
