/*
 * Event data for a crawled page whose outgoing links may not be followed. It requires a non-blank
 * reason.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal class PageLinksCrawlDisallowedArgs : PageCrawlCompletedArgs
	{
		public string DisallowedReason { get; private set; }

		public PageLinksCrawlDisallowedArgs(CrawlContext crawlContext, CrawledPage crawledPage, string disallowedReason) : base(crawlContext, crawledPage)
		{
			if (string.IsNullOrWhiteSpace(disallowedReason))
				throw new ArgumentNullException("disallowedReason");

			DisallowedReason = disallowedReason;
		}
	}
}
