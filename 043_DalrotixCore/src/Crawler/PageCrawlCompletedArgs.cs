/*
 * Event data for a finished page crawl; the constructor rejects a null page.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal class PageCrawlCompletedArgs : CrawlArgs
	{
		public CrawledPage CrawledPage { get; private set; }

		public PageCrawlCompletedArgs(CrawlContext crawlContext, CrawledPage crawledPage)
			: base(crawlContext)
		{
			if (crawledPage == null)
				throw new ArgumentNullException("crawledPage");

			CrawledPage = crawledPage;
		}

	}
}
