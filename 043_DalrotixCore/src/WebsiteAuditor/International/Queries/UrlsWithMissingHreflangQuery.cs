/*
 * Loads full UrlResource rows for UrlType 0 or 1 resources with CrawlStatus 1, ContentType 1 and
 * IndexableStatus 0 or 11 that no HreflangAnnotation names as its parent.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class UrlsWithMissingHreflangQuery : IDatabaseQuery<List<UrlResource>>
{
    private readonly long _websiteAuditCrawlId;

    public UrlsWithMissingHreflangQuery(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // SELECT u.* relies on Dapper matching each column name onto a UrlResource property.
        var sql = @"SELECT u.* FROM UrlResource u WHERE u.UrlType IN (0,1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN (0,11) AND u.UrlHash NOT IN (SELECT h.ParentUrlHash FROM HreflangAnnotation h)";

        return connection.Query<UrlResource>(sql, transaction: transaction).AsList();
    }
}
