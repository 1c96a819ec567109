/*
 * Returns one page of UrlType 0 or 1 resources with CrawlStatus 1, ContentType 1 and
 * IndexableStatus 0 or 11. The hreflang values and URLs of each resource's HreflangAnnotation
 * children are joined into Hreflangs and Urls columns.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class UrlHreflangMatrixQuery : IDatabaseQuery<List<UrlHreflangMatrix>>
{
    private readonly long _websiteAuditCrawlId;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public UrlHreflangMatrixQuery(long websiteAuditCrawlId, int pageNumber = 0, int pageSize = 50)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<UrlHreflangMatrix> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Each correlated subquery joins with group_concat the annotations whose ParentUrlHash
        // equals the row's UrlHash, comma-separated by default, giving NULL when there are none.
        // The ORDER BY puts rows with a non-empty Hreflang first.
        var sql = $@"SELECT u.UrlHash, u.Url, u.host, u.Hreflang, u.CrawlStatus, u.HttpStatus,
                                    (SELECT(SELECT group_concat(UrlHreflang) FROM (SELECT h.UrlHreflang FROM HreflangAnnotation h WHERE h.ParentUrlHash = u.UrlHash))) as Hreflangs,
                                    (SELECT(SELECT group_concat(Url) FROM (SELECT h.Url FROM HreflangAnnotation h WHERE h.ParentUrlHash = u.UrlHash))) as Urls
                                    FROM UrlResource u
                                    WHERE u.UrlType IN (0,1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN (0,11) AND (u.Hreflang IS NOT NULL OR u.Hreflang <> '')
                                    ORDER BY u.Hreflang IS NULL OR u.Hreflang = '', u.Hreflang, u.Url LIMIT {this._pageSize} ";

        // Pages 0 and 1 add no OFFSET. Page 3 with size 50 gives OFFSET 100, which returns rows
        // 101 to 150.
        var pageOffSet = 0;
        if (this._pageNumber > 0)
            pageOffSet = (this._pageNumber - 1) * this._pageSize;

        if (pageOffSet > 0)
            sql += $" OFFSET {pageOffSet}";

        return connection.Query<UrlHreflangMatrix>(sql, transaction: transaction).AsList();
    }
}
