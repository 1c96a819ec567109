/*
 * Counts the crawled URL rows that match fixed type, crawl-status, content-type and indexability
 * codes and that have at least one outgoing hreflang annotation, and returns that single number.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public sealed class HreflangClusterUrlCountScalar : IDatabaseQuery<int>
    {
        public HreflangClusterUrlCountScalar(long websiteAuditCrawlId)
        {
        }

        public int Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sql = @"SELECT COUNT(0)
                                    FROM UrlResource u
                                    WHERE u.UrlType IN (0,1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN (0,11) AND u.OutgoingHreflangCount > 0";

            // COUNT always yields exactly one row, so when nothing matches the result is 0, not
            // null. The query runs inside the caller's transaction when one is given.
            return connection.ExecuteScalar<int>(sql, transaction: transaction);
        }
    }
}
