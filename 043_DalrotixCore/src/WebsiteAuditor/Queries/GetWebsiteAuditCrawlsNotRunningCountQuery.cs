/*
 * Counts WebsiteAuditCrawl rows that are not yet imported and whose Status is outside a fixed set
 * of active or pending states. It can limit the count to one audit. The SQL text is built step by
 * step and run through Dapper as a single scalar.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditCrawlsNotRunningCountQuery(long websiteAuditId = 0) : IDatabaseQuery<int>
{
    /// <summary>
    /// A value of 0 or less applies no audit filter. The WebsiteAuditId parameter is still sent,
    /// but the SQL never references it.
    /// </summary>
    private readonly long _websiteAuditId = websiteAuditId;

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands this list into one parameter per item for the IN clause.
        var runningStates = new List<WebsiteAuditorStatus> {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.ResumeRequested,
            WebsiteAuditorStatus.Resuming,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // The trailing AND is left open on purpose. The Status condition added below always
        // completes it, with or without the audit filter.
        string queryString = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND ";

        if (_websiteAuditId > 0)
        {
            queryString += " WebsiteAuditId = @WebsiteAuditId AND ";
        }

        queryString += " Status NOT IN @States";

        return connection.ExecuteScalar<int>(queryString, new { States = runningStates, WebsiteAuditId = _websiteAuditId }, transaction);
    }
}
