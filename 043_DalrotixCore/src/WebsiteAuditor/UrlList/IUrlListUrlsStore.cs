/*
 * Disposable store that fetches, bulk-inserts and deletes an audit's list URLs.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public interface IUrlListUrlsStore : IDisposable
{
    IReadOnlyList<string> FetchUrls(long auditId);

    void InsertUrls(IReadOnlyList<UrlListUrl> bulkUrlRecords);

    void DeleteUrls(long auditId);

}
