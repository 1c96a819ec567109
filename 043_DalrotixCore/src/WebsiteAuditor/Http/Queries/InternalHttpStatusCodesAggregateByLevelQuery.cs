/*
 * Counts UrlType 0 resources with Depth below 11 for each HttpStatus and Depth pair, ordered by
 * status and then by depth.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Http.Queries;

public sealed class InternalHttpStatusCodesAggregateByLevelQuery : IDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly long _webSiteAuditCrawlId;

    public InternalHttpStatusCodesAggregateByLevelQuery(long webSiteAuditCrawlId)
    {
        this._webSiteAuditCrawlId = webSiteAuditCrawlId;
    }

    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // One row comes back for each combination present, such as status 404 at depth 3. Depths
        // of 11 and above are left out entirely.
        var sql = @"SELECT HttpStatus, Depth, COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType = 0 AND Depth < 11
                        GROUP BY HttpStatus, Depth
                        ORDER BY HttpStatus, Depth";

        return connection.Query<PropertyCountItem>(sql, transaction: transaction);
    }
}
