/*
 * Counts UrlResource rows per HTTP status and returns them as PropertyCountItem name/count pairs.
 * Only statuses from 100 to 600 inclusive are kept.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public sealed class HttpStatusAggregateByDepthQuery : IDatabaseQuery<List<PropertyCountItem>>
{
    private readonly long _websiteAuditCrawlId;

    public HttpStatusAggregateByDepthQuery(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Grouping by Depth as well as HttpStatus gives one row per status per depth. For example,
        // status 200 seen at depths 0 and 1 yields two items named 200.
        var sql = @"SELECT HttpStatus as Name, COUNT(0) as Count
                                           FROM UrlResource
                                           WHERE HttpStatus BETWEEN 100 AND 600
                                           GROUP BY Depth, HttpStatus";

        return connection.Query<PropertyCountItem>(sql, transaction: transaction).AsList();
    }
}
