using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits.Queries;

/// <summary>
/// Returns the LatestWebsiteAuditCrawlId stored on a WebsiteAudit row,
/// or null if no crawl has been triggered. Does not filter by status.
/// </summary>
public sealed class GetLatestWebsiteAuditCrawlIdQuery(long websiteAuditId) : IDatabaseQuery<long?>
{
    /// <summary>
    /// Returns null both when the audit row is missing and when its LatestWebsiteAuditCrawlId
    /// column is NULL.
    /// </summary>
    public long? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        return connection.Query<long?>(
            "SELECT LatestWebsiteAuditCrawlId FROM WebsiteAudit WHERE Id = @Id LIMIT 1",
            new { Id = websiteAuditId },
            transaction,
            true).FirstOrDefault();
    }
}
