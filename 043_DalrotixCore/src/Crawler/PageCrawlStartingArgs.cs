/*
 * Event data carrying the page about to be crawled; the constructor rejects a null page.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal class PageCrawlStartingArgs : CrawlArgs
	{
		public PageToCrawl PageToCrawl { get; private set; }

		public PageCrawlStartingArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl)
			: base(crawlContext)
		{
			if (pageToCrawl == null)
				throw new ArgumentNullException("pageToCrawl");

			PageToCrawl = pageToCrawl;
		}

	}
}
