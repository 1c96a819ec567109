/*
 * Looks for another audit whose name equals the given name after trimming, ignoring the audit with
 * the given Id and any audit whose latest status is DeleteRequested or Deleting. It returns that
 * audit's Id. FirstOrDefault on long gives 0 when no such audit exists. Dapper expands the status
 * list into the IN clause.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class IsDuplicatWebsiteAuditNameWithIdQuery(long id, string name) : IDatabaseQuery<long>
{
    private readonly long _id = id;
    private readonly string _name = name;

    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var auditStatusesToBeExlcluded = new List<WebsiteAuditorStatus>()
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        const string sql = "SELECT Id FROM WebsiteAudit WHERE Id <> @Id AND Name = @Name AND LatestStatus NOT IN @Statuses LIMIT 1";
        var id = connection.Query<long>(sql, new
        {
            Id = _id,
            Statuses = auditStatusesToBeExlcluded,
            Name = _name.Trim()
        }, transaction).FirstOrDefault();
        return id;
    }
}
