/*
 * Counts the hosts that have at least one UrlType 0 or 1 resource with CrawlStatus 1, ContentType
 * 1 and a non-null Hreflang.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class HreflangHostsCountScalar : IDatabaseQuery<int>
{
    private readonly long _websiteAuditCrawlId;

    public HreflangHostsCountScalar(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The inner query returns one row per qualifying host, and the outer COUNT counts those
        // rows, so two hosts give 2.
        var sql = @"SELECT COUNT(0) FROM (SELECT COUNT(Host) FROM UrlResource WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND Hreflang IS NOT NULL GROUP BY Host)";

        return connection.ExecuteScalar<int>(sql, transaction: transaction);
    }
}
