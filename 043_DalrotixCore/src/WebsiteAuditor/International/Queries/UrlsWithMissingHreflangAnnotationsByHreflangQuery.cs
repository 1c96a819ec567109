/*
 * Lists full UrlResource rows for crawled URLs of type 0 or 1, with content type 1 and indexable
 * status 0 or 11, that declare no annotation for the given hreflang code.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class UrlsWithMissingHreflangAnnotationsByHreflangQuery : IDatabaseQuery<List<UrlResource>>
{
    private readonly string _hreflang;

    public UrlsWithMissingHreflangAnnotationsByHreflangQuery(long websiteAuditCrawlId, string hreflang)
    {
        _hreflang = hreflang;
    }

    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A page is excluded as soon as any annotation with that page as parent uses this code. A
        // page annotated only for "en" is returned when "de" is requested.
        string query = "SELECT u.* FROM UrlResource u WHERE u.UrlType IN (0,1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN (0,11) AND u.UrlHash NOT IN (SELECT h.ParentUrlHash FROM HreflangAnnotation h WHERE h.UrlHreflang = @Hreflang)";
        return connection.Query<UrlResource>(query, new
        {
            Hreflang = _hreflang
        }, transaction).AsList();
    }
}
