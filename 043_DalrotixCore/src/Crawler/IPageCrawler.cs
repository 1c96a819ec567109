/*
 * Starts a crawl from a URI, optionally scheduling URLs and optionally taking a cancellation
 * source.
 */
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Crawler;

public interface IPageCrawler
{
	CrawlResult StartCrawl(Uri uri, bool scheduleUrls);

	CrawlResult StartCrawl(Uri uri, bool scheduleUrls, System.Threading.CancellationTokenSource tokenSource);
}
