/*
 * Returns sample URLs for a hint in a crawl, capped at five by default.
 */
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

public interface ISampleUrlsProvider
{
	const int MaxSampleUrls = 5;

	IReadOnlyList<string> GetSampleUrls(
		WebsiteAuditCrawl crawl,
		Hint hint,
		int max = MaxSampleUrls);
}
