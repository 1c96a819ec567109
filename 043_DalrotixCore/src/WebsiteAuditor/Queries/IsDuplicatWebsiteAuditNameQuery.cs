/*
 * Returns the Id of an audit that already uses the given name once it is trimmed, ignoring audits
 * that are being deleted. A result of 0 means no match, since FirstOrDefault yields the default
 * long. For example, " Shop " matches an audit named "Shop".
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class IsDuplicatWebsiteAuditNameQuery(string name) : IDatabaseQuery<long>
{
    private readonly string _name = name;
    
    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var ignoredStatuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        return connection.Query<long>("SELECT Id FROM WebsiteAudit WHERE Name = @Name AND LatestStatus NOT IN @Statuses LIMIT 1", new { Name = _name.Trim(), Statuses = ignoredStatuses }, transaction).FirstOrDefault();
    }
}
