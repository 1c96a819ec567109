/*
 * Lists crawls that are not imported and whose status is Interrupted or ConnectionInterrupted,
 * newest first by Id, one page at a time. Each crawl is joined to its parent audit so that
 * WebsiteAuditName is filled from the audit's Name.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchInterruptedWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchInterruptedWebsiteAuditCrawlsQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.ConnectionInterrupted,
        };
        // Example: page 1 with size 10 gives offset 0, and page 2 gives offset 10.
        var skip = (_pageIndex - 1) * _pageSize;

        // The INNER JOIN leaves out any crawl whose WebsiteAuditId has no matching audit row. The
        // alias WebsiteAuditName must match the property name for Dapper to map it.
        var query =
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
                    wac.Id DESC";

        var interrupted = connection.Query<WebsiteAuditCrawl>($"{query} LIMIT {_pageSize} OFFSET {skip}", new { States = states }, transaction);

        return interrupted.ToImmutableList();
    }
}
