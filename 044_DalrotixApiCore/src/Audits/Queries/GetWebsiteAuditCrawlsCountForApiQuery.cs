/*
 * Counts a website audit's crawls with the same WHERE filters as the paged fetch query, so it
 * supplies the total for that listing.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits.Queries;

/// <summary>
/// Returns the total count of non-deletion crawls for a given website audit.
/// Filters by status when supplied.
/// </summary>
public sealed class GetWebsiteAuditCrawlsCountForApiQuery(
    long websiteAuditId,
    WebsiteAuditorStatus? status) : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Leaving this clause out when status is null counts every non-deletion status, rather
        // than comparing Status against null.
        var statusClause = status.HasValue ? " AND Status = @Status" : string.Empty;

        var sql = $"""
            SELECT COUNT(0)
                    FROM
                        WebsiteAuditCrawl
                    WHERE
                        WebsiteAuditId = @WebsiteAuditId
                        AND Status NOT IN @States
                        {statusClause}
            """;

        var parameters = new
        {
            WebsiteAuditId = websiteAuditId,
            Status = status,
            States = WebsiteAuditorStatuses.DeletionStatuses
        };

        // COUNT returns one row, so ExecuteScalar yields a non-null int, 0 when nothing matches.
        return connection.ExecuteScalar<int>(sql, parameters, transaction);
    }
}
