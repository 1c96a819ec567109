/*
 * Counts imported crawls, leaving out any whose status is one of the eight listed statuses, as a
 * single scalar query.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetImportedWebsiteAuditCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // COUNT(0) counts rows like COUNT(*). Dapper expands the status list for the NOT IN clause
        // and sends the enum values as their underlying integers.
        var count = connection.ExecuteScalar<int>(
            "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 1 AND Status NOT IN @States",
            new { States = statuses },
            commandType: CommandType.Text, transaction: transaction);

        return count;
    }
}
