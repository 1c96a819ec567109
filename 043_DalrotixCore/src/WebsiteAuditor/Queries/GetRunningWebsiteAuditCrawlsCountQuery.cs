/*
 * Counts non-imported crawls in the same five active states that the running-crawl lookup tries
 * first. COUNT always returns one row, so the result is 0 rather than null when nothing matches.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetRunningWebsiteAuditCrawlsCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.ResumeRequested,
            WebsiteAuditorStatus.Resuming
        };

        var queryString = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status IN @States";
        
        return connection.ExecuteScalar<int>(queryString, new { States = states }, transaction);
    }
}
