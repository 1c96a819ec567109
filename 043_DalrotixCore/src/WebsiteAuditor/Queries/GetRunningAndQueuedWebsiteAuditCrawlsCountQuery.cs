/*
 * Counts crawls that are not imported and whose Status is one of five values: Initializing,
 * Starting, Running, ResumeRequested or Resuming.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetRunningAndQueuedWebsiteAuditCrawlsCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var runningStatuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.ResumeRequested,
            WebsiteAuditorStatus.Resuming
        };

        // Dapper expands the list bound to @RunningStatuses into one parameter per status inside
        // the IN clause.
        var sql = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status IN @RunningStatuses";

        return connection.ExecuteScalar<int>(sql, new { RunningStatuses = runningStatuses }, transaction);
    }

    /// <summary>
    /// Record with Running and Queued counts; Execute itself returns only a single int.
    /// </summary>
    public sealed record AuditMetricCounts
    {
        public int Running { get; set; }
        public int Queued { get; set; }
    }
}
