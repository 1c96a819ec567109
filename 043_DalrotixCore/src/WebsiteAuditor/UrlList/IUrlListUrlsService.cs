/*
 * Reads and saves an audit's URL list; saving returns a bool.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public interface IUrlListUrlsService
{
    IReadOnlyList<string> FetchUrls(long auditId);

    bool SaveUrls(WebsiteAudit audit, IReadOnlyList<string> urls);
}
