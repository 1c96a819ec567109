using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Loads crawl state needed for report building. This interface is the testing boundary — the
/// report pipeline is tested by supplying an implementation over a fixture database rather by
/// exercising the live crawler. The licence type is surfaced through this interface so the
/// pipeline never reaches for <see cref="DalrotixReporter"/>, which only resolves inside an
/// active audit.
/// </summary>
public interface IReportCrawlAccessor
{
	/// <summary>
	/// Report building gets its crawl only through this call, so a fixture database can stand in
	/// for the live crawler.
	/// </summary>
	WebsiteAuditCrawl LoadCrawl(string auditUuid);

	/// <summary>
	/// Takes the already loaded current crawl rather than an audit id, so the current crawl must be
	/// loaded first.
	/// </summary>
	WebsiteAuditCrawl LoadPreviousCrawl(WebsiteAuditCrawl currentCrawl);

	LicenseType GetActiveLicense();

	/// <summary>
	/// Loads the persisted SQL of a saved custom query. The query name is the stable
	/// identifier; renders carry it so dependent surfaces can invalidate when the SQL changes.
	/// </summary>
	object FetchSavedQuery(WebsiteAuditCrawl crawl, string key);
}
