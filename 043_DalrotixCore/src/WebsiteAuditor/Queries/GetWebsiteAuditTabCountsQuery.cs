/*
 * Computes in one database round trip the numbers behind several status tabs. The query adds up
 * crawl rows per status bucket, adds three subquery totals, and maps the single result row onto
 * TabCounts by column alias.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditTabCountsQuery : IDatabaseQuery<GetWebsiteAuditTabCountsQuery.TabCounts>
{
    public TabCounts Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Each SUM adds 1 for every crawl row whose numeric Status falls in its bucket, and
        // Imported is counted separately, so one row can add to two columns. For example, crawls
        // with statuses 7, 7 and 16, one of them imported, give Paused 2, Errored 1 and Imported
        // 1. The three subqueries ignore the outer rows and share one list of excluded statuses.
        const string queryString = "SELECT\r\n" +
                                   "                        SUM(CASE WHEN Status = 15 OR Status = 20 then 1 ELSE 0 END) as Interrupted,\r\n" +
                                   "                        SUM(CASE WHEN Status = 7 then 1 ELSE 0 END) as Paused,\r\n" +
                                   "                        SUM(CASE WHEN Imported = 1 then 1 ELSE 0 END) as Imported,\r\n" +
                                   "                        SUM(CASE WHEN Status = 3 OR Status = 4 OR Status = 5 OR Status = 8 OR Status = 9 then 1 ELSE 0 END) as Running,\r\n" +
                                   "                        SUM(CASE WHEN Status = 1 OR Status = 2 then 1 ELSE 0 END) as Queued,\r\n" +
                                   "                        SUM(CASE WHEN Status = 16 then 1 ELSE 0 END) as Errored,\r\n" +
                                   "                        (SELECT COUNT(0) FROM WebsiteAudit WHERE Imported = 0 AND LatestStatus NOT IN (3,4,5,6, 11, 12, 17, 18)) as Total,\r\n" +
                                   "                        (SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status NOT IN (3,4,5,6, 11, 12, 17, 18)) as AuditTotal,\r\n" +
                                   "                        (SELECT COUNT(0) FROM WebsiteAudit WHERE Scheduled = 1 AND LatestStatus NOT IN (3,4,5,6, 11, 12, 17, 18)) as Scheduled\r\n" +
                                   "                        FROM WebsiteAuditCrawl";

        // An aggregate without GROUP BY always yields exactly one row, even for an empty table, so
        // First has a row to take.
        return connection.Query<TabCounts>(queryString, new { }, transaction).First();
    }
    
    /// <summary>
    /// Dapper maps columns onto these properties by name, so each property must keep the same name
    /// as its SQL alias. A renamed property would silently stay 0.
    /// </summary>
    public sealed record TabCounts
    {
        public int Interrupted { get; set; }

        public int Paused { get; set; }

        public int Imported { get; set; }

        public int Running { get; set; }

        public int Queued { get; set; }

        public int Total { get; set; }

        public int Scheduled { get; set; }

        public int Errored { get; set; }

        public int AuditTotal { get; set; }
    }
}
