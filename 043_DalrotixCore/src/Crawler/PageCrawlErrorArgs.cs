/*
 * Event data for a page whose crawl failed; the constructor rejects a blank error message.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal class PageCrawlErrorArgs : PageCrawlStartingArgs
    {
		public string Error { get; private set; }        

		public PageCrawlErrorArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl, string errror)
			: base(crawlContext, pageToCrawl)
		{
			if (string.IsNullOrWhiteSpace(errror))
				throw new ArgumentNullException("errror");

			Error = errror;
		}

	}
}
