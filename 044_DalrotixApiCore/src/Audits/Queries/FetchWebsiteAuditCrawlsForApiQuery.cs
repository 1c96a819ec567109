/*
 * Reads one page of a website audit's crawls, newest first, skipping crawls in deletion states and
 * optionally keeping only one status. It applies the same filters as the count query, so page
 * contents and totals agree.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits.Queries;

/// <summary>
/// Returns a page of crawls for a website audit.
/// Crawls in deletion states are excluded; filters by status when supplied.
/// Ordered newest first (Id DESC).
/// </summary>
public sealed class FetchWebsiteAuditCrawlsForApiQuery(
    long websiteAuditId,
    int page,
    int pageSize,
    WebsiteAuditorStatus? status) : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Pages are 1-based: page 3 with pageSize 20 skips 40 rows.
        var offset = (page - 1) * pageSize;
        var statusClause = status.HasValue ? " AND Status = @Status" : string.Empty;

        // Dapper expands the States collection into an IN list. Status is always passed as a
        // parameter but is only referenced when the status clause is present.
        var sql = $"""
            SELECT *
                    FROM
                        WebsiteAuditCrawl
                    WHERE
                        WebsiteAuditId = @WebsiteAuditId
                        AND Status NOT IN @States
                        {statusClause}
                    ORDER BY
                        Id DESC
                    LIMIT {pageSize} OFFSET {offset}
            """;

        var parameters = new
        {
            WebsiteAuditId = websiteAuditId,
            Status = status,
            States = WebsiteAuditorStatuses.DeletionStatuses
        };

        var result = connection.Query<WebsiteAuditCrawl>(sql, parameters, transaction, true);

        return ImmutableList.ToImmutableList(result);
    }
}
