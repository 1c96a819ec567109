/*
 * Contract for fetching pages and resources into CrawledPage results, with full page requests tied
 * to an audit crawl and every request taking a logger.
 */
using Serilog;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Crawler;

public interface IPageRequester
{
	CrawledPage MakeRequest(PageToCrawl pageToCrawl, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger, string? acceptedLanguage = null, bool enablePerformance = false);

	/// <summary>
	/// This overload takes a predicate on the CrawledPage, so the caller decides whether its
	/// content is downloaded.
	/// </summary>
	CrawledPage MakeRequest(PageToCrawl pageToCrawl,
		WebsiteAuditCrawl websiteAuditCrawl,
		ILogger logger,
		Func<CrawledPage, bool> shouldDownloadContent,
		string? acceptedLanguage = null,
		bool enablePerformance = false);

	CrawledPage MakeHttpStatusRequest(PageToCrawl pageToCrawl, ILogger logger, bool head = false);

	CrawledPage MakeResourceRequest(PageToCrawl pageToCrawl, ILogger logger);

	CrawledPage MakeResourceRequest(PageToCrawl pageToCrawl, ILogger logger, Func<CrawledPage, bool> shouldDownloadContent);

	void Close();

	void Cancel();
}
