using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Queries;

/// <summary>
/// Returns the most recent RedisDeletion entry per crawl, for entries deleted since a cutoff date
/// that have not yet been marked as deleted (IsDeleted IS NULL or IsDeleted = 0), where the referenced
/// WebsiteAuditCrawl is either missing or has one of the allowed statuses.
/// </summary>
public sealed class FetchMissingRedisDeletionsQuery : IDatabaseQuery<List<RedisDeletion>>
{
    public List<RedisDeletion> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Crawl statuses that allow the cached data to be removed. Rows whose crawl row no longer
        // exists are kept too, through the LEFT JOIN check.
        var allowedStatuses = new List<WebsiteAuditorStatus>()
        {
            WebsiteAuditorStatus.Finished,
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.Errored,
            WebsiteAuditorStatus.ConnectionInterrupted,
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.Cancelled
        };

        // Fixed lower bound for DeletedAt. Rows deleted before it, or with a NULL DeletedAt, are
        // never returned.
        var sinceDate = new DateTime(2025, 1, 1);

        // ROW_NUMBER keeps one row per crawl, the newest by CreatedAt with Id breaking ties.
        // Dapper expands "IN @AllowedStatuses" into one parameter per list item.
        const string sql = @"
SELECT Id, WebsiteAuditCrawlId, CreatedAt, DeleteAt, DeletingAt, DeletedAt
FROM (
    SELECT
        rd.Id,
        rd.WebsiteAuditCrawlId,
        rd.CreatedAt,
        rd.DeleteAt,
        rd.DeletingAt,
        rd.DeletedAt,
        ROW_NUMBER() OVER (
            PARTITION BY rd.WebsiteAuditCrawlId
            ORDER BY rd.CreatedAt DESC, rd.Id DESC
        ) AS rn
    FROM RedisDeletion rd
    LEFT JOIN WebsiteAuditCrawl wac
        ON wac.Id = rd.WebsiteAuditCrawlId
    WHERE rd.DeletedAt >= @SinceDate AND (rd.IsDeleted IS NULL OR rd.IsDeleted = 0)
      AND (wac.Id IS NULL OR wac.Status IN @AllowedStatuses)
) x
WHERE x.rn = 1
ORDER BY x.CreatedAt DESC";

        return connection.Query<RedisDeletion>(
                new CommandDefinition(sql, new { SinceDate = sinceDate, AllowedStatuses = allowedStatuses }, transaction)
            )
            .AsList();
    }
}
