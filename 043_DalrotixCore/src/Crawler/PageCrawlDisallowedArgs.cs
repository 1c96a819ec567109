/*
 * Event data for a page the crawler refused to fetch. It requires a non-blank reason and
 * optionally carries the rule that caused the refusal.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal class PageCrawlDisallowedArgs : PageCrawlStartingArgs
	{
		public string DisallowedReason { get; private set; }
		public string DisallowRule { get; private set; }

        public PageCrawlDisallowedArgs(CrawlContext crawlContext, PageToCrawl pageToCrawl, string disallowedReason, string disallowRule = null)
			: base(crawlContext, pageToCrawl)
		{
			if (string.IsNullOrWhiteSpace(disallowedReason))
				throw new ArgumentNullException("disallowedReason");

            DisallowedReason = disallowedReason;
            DisallowRule = disallowRule;
		}
	}
}
