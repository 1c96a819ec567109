/*
 * Resolves a public audit Uuid to its internal Id, ignoring imported audits and audits whose
 * latest status is a deletion state.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits.Queries;

/// <summary>
/// Returns the internal Id of a non-imported, non-deleted WebsiteAudit with the given Uuid,
/// or null if not found.
/// </summary>
public sealed class GetWebsiteAuditIdByUuidQuery(string uuid) : IDatabaseQuery<long?>
{
    public long? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        var sql = """
            SELECT
                                Id
                            FROM
                                WebsiteAudit
                            WHERE
                                Uuid = @Uuid
                                AND Imported = 0
                                AND LatestStatus NOT IN @States
                            LIMIT 1
            """;

        var parameters = new
        {
            Uuid = uuid,
            States = WebsiteAuditorStatuses.DeletionStatuses
        };

        // FirstOrDefault on long? gives null when no row matches, so a missing, imported or
        // deleting audit all look the same to the caller. LIMIT 1 takes a single row if several
        // share the Uuid.
        return connection.Query<long?>(sql, parameters, transaction, true).FirstOrDefault();
    }
}
