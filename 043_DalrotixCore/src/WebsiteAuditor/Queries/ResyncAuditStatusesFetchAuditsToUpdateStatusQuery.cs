/*
 * Fetches full crawl rows whose Status is Creating, PauseRequested, StopRequested or
 * CancelRequested. Dapper expands the array into the IN clause, and AsList materialises every
 * match, giving an empty list when nothing matches.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

using Dapper;

public sealed class ResyncAuditStatusesFetchAuditsToUpdateStatusQuery : IDatabaseQuery<List<WebsiteAuditCrawl>>
{
    public List<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var auditStatuses = new[]
        {
            WebsiteAuditorStatus.Creating,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested
        };

        const string statement = "SELECT * FROM WebsiteAuditCrawl WHERE Status IN @AuditStatuses";
        return connection.Query<WebsiteAuditCrawl>(statement, new { AuditStatuses = auditStatuses }, transaction).AsList();
    }
}
