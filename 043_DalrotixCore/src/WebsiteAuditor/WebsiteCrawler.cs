/*
 * An audit crawler that seeds its schedule with the configured start URL and, when resource
 * analysis is on for a web crawl, with the site's favicon.
 */
using System;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor
{
	internal class WebsiteCrawler : ScheduledCrawler
	{
		public WebsiteCrawler(
			CrawlContext crawlContext,
			WebsiteAuditCrawl websiteAuditCrawl,
			ChromeClient chromeClient,
			ILogger logger,
			IWebsiteAuditorConfiguration crawlConfiguration,
			SchedulerRobotsDotText robotsDotText,
			IScheduler scheduler,
			Settings settings,
			ICrawlDecisionMaker crawlDecisionMaker = null
		) : base(crawlContext, websiteAuditCrawl, chromeClient, logger, crawlConfiguration, robotsDotText, scheduler, 0, settings, crawlDecisionMaker)
		{
		}

		/// <summary>
		/// Returns false only when the configured Url cannot be turned into a Uri; otherwise it
		/// returns true, even if the filters reject both pages.
		/// </summary>
		protected override bool ScheduleUrls()
		{
			Uri uri = UriUtilities.Create(_crawlContext.CrawlConfiguration.Url);
			if (uri == null)
			{
				return false;
			}

			// Schedule the root URL
			PageToCrawl pageToCrawl = new PageToCrawl(uri)
			{
				IsInternal = true,
				IsRoot = true
			};
			// The root page goes through ShouldSchedulePageLink with no parent page and, if it is
			// accepted, is queued with Insert.
			if (ShouldSchedulePageLink(pageToCrawl, null))
			{
				_scheduler.Insert(pageToCrawl);
			}

			// If ResourceAnalysis is on, schedule the favicon.ico
			if (((IHyperLinkParserConfiguration)_crawlContext.CrawlConfiguration).ResourceAnalysis && _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.WebCrawler)
			{
				// The favicon address is built from /favicon.ico relative to the root Uri and is
				// marked as depth 1 with source FaviconImage.
				PageToCrawl pageToCrawl2 = new PageToCrawl(UriUtilities.Create("/favicon.ico", uri))
				{
					IsInternal = true,
					IsRoot = false,
					Source = UriSource.FaviconImage,
					CrawlDepth = 1
				};
				if (ShouldSchedulePageLink(pageToCrawl2, null))
				{
					// The favicon is queued with Add and isInternal false, while the page object
					// itself keeps IsInternal true.
					_scheduler.Add(pageToCrawl2, isInternal: false);
				}
			}

			return true;
		}
	}
}
