/*
 * Extends the page crawl starting arguments with an ExcludedUrlReason, set in the constructor and
 * read-only afterwards through its private setter.
 */
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

namespace Dalrotix.Core.Crawler
{
    class PageCrawlExcludedArgs : PageCrawlStartingArgs
    {
        public ExcludedUrlReason ExcludedUrlReason { get; private set; }

        public PageCrawlExcludedArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl, ExcludedUrlReason excludedUrlReason) 
            : base(crawlContext, pageToCrawl)
        {
            ExcludedUrlReason = excludedUrlReason;
        }
    }
}
