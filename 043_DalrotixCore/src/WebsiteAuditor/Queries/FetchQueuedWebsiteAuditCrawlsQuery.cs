/*
 * Lists crawls that are not imported and whose status is Queued or Scheduled, one page at a time.
 * Each crawl is joined to its audit so that WebsiteAuditName is filled.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchQueuedWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchQueuedWebsiteAuditCrawlsQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Queued, // Fetch queued audits
            WebsiteAuditorStatus.Scheduled, // Fetch scheduled audits
        };
        var skip = (_pageIndex - 1) * _pageSize;
        // Sorting by Status first groups the two states by their stored values, and within each
        // group lower Ids, the earlier rows, come first.
        const string query =
            @"SELECT
                wac.*,
                wa.Name AS WebsiteAuditName
                FROM
                    WebsiteAuditCrawl wac
                    INNER JOIN WebsiteAudit wa ON wac.WebsiteAuditId = wa.Id
                WHERE
                    wac.Imported = 0
                    AND wac.Status IN @States
                ORDER BY
                    wac.Status,
                    wac.Id"; // FIFO

        // Example: page 2 of size 10 skips the first 10 rows of that order and returns the next
        // 10.
        var queued = connection.Query<WebsiteAuditCrawl>($"{query} LIMIT {_pageSize} OFFSET {skip}", new { States = states }, transaction);

        return queued.ToImmutableList();
    }
}
