/*
 * Yes/no checks that decide whether a page is crawled, whether its content is downloaded and
 * whether its links are followed, plus Clear.
 */
namespace Dalrotix.Core.Crawler.DecisionMakers;

public interface ICrawlDecisionMaker
{
	void Clear();

	bool ShouldCrawlPage(CrawledPage crawledPage, PageToCrawl pageToCrawl, CrawlContext crawlContext);

	bool ShouldCrawlPageLinks(CrawledPage crawledPage, CrawlContext crawlContext);

	bool ShouldDownloadPageContent(CrawledPage crawledPage, CrawlContext crawlContext);
}
