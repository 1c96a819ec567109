/*
 * Reads the LatestStatus column of one WebsiteAudit row by id and returns it as a
 * WebsiteAuditorStatus value through ExecuteScalar.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditLatestStatusQuery : IDatabaseQuery<WebsiteAuditorStatus>
{
    private readonly long _websiteAuditId;

    public GetWebsiteAuditLatestStatusQuery(long websiteAuditId) => _websiteAuditId = websiteAuditId;

    public WebsiteAuditorStatus Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT LatestStatus FROM WebsiteAudit WHERE Id = @WebsiteAuditId ";
        // Runs in the caller's transaction, with the id bound as @WebsiteAuditId.
        return connection.ExecuteScalar<WebsiteAuditorStatus>(sql, new { WebsiteAuditId = _websiteAuditId }, transaction);
    }
}
