using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.History.Queries;

// Resolves a WebsiteAuditCrawl's stable external UUID from its numeric Id, on
// the database the caller already selected.
public sealed class GetCrawlUuidByIdQuery(long id) : IDatabaseQuery<string>
{
    public long Id => id;

    /// <summary>
    /// Returns null when no crawl has this Id; LIMIT 1 keeps only the first row should several
    /// match.
    /// </summary>
    public string? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<string?>(
            "SELECT Uuid FROM WebsiteAuditCrawl WHERE Id = @Id LIMIT 1",
            new { Id = id }, transaction).FirstOrDefault();
    }
}
