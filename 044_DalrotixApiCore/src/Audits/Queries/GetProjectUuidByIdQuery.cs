using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits.Queries;

/// <summary>
/// Returns the Uuid of a WebsiteAudit row by its internal Id.
/// </summary>
public sealed class GetProjectUuidByIdQuery(long id) : IDatabaseQuery<string?>
{
    /// <summary>
    /// Returns null when no WebsiteAudit row has this Id.
    /// </summary>
    public string? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        return connection.Query<string?>(
            "SELECT Uuid FROM WebsiteAudit WHERE Id = @Id LIMIT 1",
            new { Id = id },
            transaction,
            true).FirstOrDefault();
    }
}
