/*
 * Reads three counters in one row. The first counts non-imported audits and the second counts
 * non-imported crawls, each excluding the same eight listed status codes. The third counts audits
 * flagged Scheduled. Dapper maps each result column to the record property of the same name
 * through its alias.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class ResyncAuditMetricCountsQuery : IDatabaseQuery<ResyncAuditMetricCountsQuery.AuditMetricCounts>
{
    public AuditMetricCounts Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.QueryFirstOrDefault<AuditMetricCounts>(@"SELECT 
                        (SELECT COUNT(0) FROM WebsiteAudit WHERE Imported = 0 AND LatestStatus NOT IN (3, 4, 5 ,6, 11, 12, 17, 18)) as ProjectTotal,
                        (SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status NOT IN (3, 4, 5, 6, 11, 12, 17, 18)) as AuditTotal,
                        (SELECT COUNT(0) FROM WebsiteAudit WHERE Scheduled = 1) as Scheduled", new { }, transaction);
    }

    public sealed record AuditMetricCounts
    {
        public int ProjectTotal { get; set; }
        public int Scheduled { get; set; }
        public int AuditTotal { get; set; }
    }
}
