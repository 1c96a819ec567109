/*
 * Event arguments that carry a crawl's CrawlContext; the constructor rejects a null context with
 * ArgumentNullException.
 */
using System;

namespace Dalrotix.Core.Crawler
{
    internal class CrawlArgs : EventArgs
    {
        public CrawlContext CrawlContext { get; set; }

        public CrawlArgs(CrawlContext crawlContext)
        {
            if (crawlContext == null)
            {
                throw new ArgumentNullException(nameof(crawlContext));
            }

            this.CrawlContext = crawlContext;
        }
    }
}
