/*
 * Counts UrlResource rows whose UrlType is 0, giving one row per HttpStatus in ascending order,
 * which Dapper maps onto PropertyCountItem through the Name and Count column aliases.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Http.Queries
{
    public sealed class InternalHttpStatusCodesAggregateCountQuery : IDatabaseQuery<IEnumerable<PropertyCountItem>>
    {
        public InternalHttpStatusCodesAggregateCountQuery(long webSiteAuditCrawlId)
        {
        }

        public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var query =
                @"SELECT HttpStatus as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType = 0
                        GROUP BY HttpStatus
                        ORDER BY HttpStatus";

            // No parameters are bound. The caller's transaction is used when one is given, and no
            // matching rows give an empty sequence.
            return connection.Query<PropertyCountItem>(query, null, transaction);
        }
    }
}
