/*
 * Counts crawls that are not imported and have status Queued or Scheduled, across all audits or
 * for one. The status list is the only difference from the paused count.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetQueuedWebsiteAuditCrawlsCountQuery(long websiteAuditId = 0) : IDatabaseQuery<int>
{
    private readonly long _websiteAuditId = websiteAuditId;

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus> {
            WebsiteAuditorStatus.Queued,
            WebsiteAuditorStatus.Scheduled,
        };

        string queryString = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND ";

        // A positive id adds the audit filter. With the default 0, the SQL reads "... Imported = 0
        // AND  Status IN @States".
        if (_websiteAuditId > 0)
        {
            queryString += " WebsiteAuditId = @WebsiteAuditId AND ";
        }
        
        queryString += " Status IN @States";

        return connection.ExecuteScalar<int>(queryString, new { States = states, WebsiteAuditId = _websiteAuditId }, transaction);
    }
}
