/*
 * Extends the web crawler scheduler for website audit crawls with three operations on the crawl's
 * process database. It can remove resources that match the crawl's excluded-URL settings,
 * reschedule URLs that failed, and reload scheduler state from the stored crawl data. Each
 * operation clears IsFinished and IsCancelled first, so the scheduler can run again after an
 * earlier stop.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor
{
	internal class WebsiteAuditorCrawlerScheduler : WebCrawlerScheduler
	{
		private readonly WebsiteAuditCrawl _websiteAuditCrawl;

		public WebsiteAuditorCrawlerScheduler(IProcessDatabaseSession databaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger auditLogger) : base(databaseSession, auditLogger)
		{
			_websiteAuditCrawl = websiteAuditCrawl;
		}

		internal void DeleteExcludedUrls()
		{
			IsFinished = false;
			IsCancelled = false;

			// The directive is built from the crawl's ExcludedUrlList, and the delete command runs
			// only when that list produced rules.
			UrlDirective urlDirective = new UrlDirective(_websiteAuditCrawl.Settings.ExcludedUrlList, migrateLastStart: false);
			if (urlDirective.HasRules)
			{
				DatabaseSession.Execute(new DeleteExcludedUrlResourcesCommand(urlDirective));
			}
		}
		internal void ReScheduleFailedUrls(bool includeNotFounds)
		{
			IsFinished = false;
			IsCancelled = false;
			if (DatabaseSession == null || _websiteAuditCrawl == null)
			{
				return;
			}
			// Auditor indexes are dropped before the failed URLs are rescheduled; includeNotFounds
			// is passed straight through to the reschedule command.
			DatabaseSession.Execute(new DropAuditorIndexesCommand());
			DatabaseSession.Execute(new ReScheduledFailedUrlsCommand(includeNotFounds));
		}

		internal override void ResyncWithDatabase(CrawlContext crawlContext, int currentCrawlDepth)
		{
			IsFinished = false;
			IsCancelled = false;
			if (DatabaseSession == null || _websiteAuditCrawl == null)
			{
				return;
			}
			Processed = DatabaseSession.Query(new CountCrawledUrlsQuery());
			// With no crawled URLs the method returns before any loading event fires, leaving
			// Remaining unchanged.
			if (Processed == 0)
			{
				return;
			}
			// Crawled and remaining counts for currentCrawlDepth are reported through
			// LoadingScheduledUrls before the hashes load; the hash query fills both URL
			// repositories and reports its progress through ScheduledUrlsLoaded.
			CrawlLogCountsQuuery.CrawlCounts crawlCounts =
				DatabaseSession.Query(new CrawlLogCountsQuuery(currentCrawlDepth));
			LoadingScheduledUrls?.Invoke(crawlCounts.Crawled, crawlCounts.Remaining);
			DatabaseSession.Query(new FetchCrawledUrlHashesQuery(
				CrawledUrlRepository,
				ProcessedUrlRepository,
				delegate (int count)
				{
					ScheduledUrlsLoaded?.Invoke(count);
				}));
			Remaining = crawlCounts.Remaining;
			LoadedScheduledUrls?.Invoke();
		}
	}
}
