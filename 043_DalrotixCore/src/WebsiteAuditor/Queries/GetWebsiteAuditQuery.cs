/*
 * Loads the audit with the given Id, or null if there is none. QueryFirstOrDefault takes the first
 * row rather than throwing on several, and LIMIT 1 keeps just one row coming back.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditQuery(long websiteAuditWebsiteAuditId) : IDatabaseQuery<WebsiteAudit?>
{
    private readonly long _websiteAuditId = websiteAuditWebsiteAuditId;

    public WebsiteAudit? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var query = "SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1";

        return connection.QueryFirstOrDefault<WebsiteAudit>(query, new { Id = _websiteAuditId }, transaction);
    }
}
