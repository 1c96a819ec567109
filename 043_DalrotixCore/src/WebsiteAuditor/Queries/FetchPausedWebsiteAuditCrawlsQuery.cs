/*
 * Returns a page of crawls that are not imported and whose status is PauseRequested or Paused, as
 * full crawl rows, newest first by Id. It selects every column and does not join the parent audit,
 * so WebsiteAuditName is not filled.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchPausedWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchPausedWebsiteAuditCrawlsQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.Paused,
        };
        // A page index of zero is mapped to 1 in the constructor. Example: page 1 with size 10
        // gives offset 0.
        var skip = (_pageIndex - 1) * _pageSize;
        const string query = @"SELECT * FROM WebsiteAuditCrawl
                        WHERE Imported = 0 AND Status IN @States
                        ORDER BY Id DESC";

        // LIMIT and OFFSET are appended to the constant query text when the query runs.
        var paused = connection.Query<WebsiteAuditCrawl>($"{query} LIMIT {_pageSize} OFFSET {skip}", new { States = states }, transaction);

        return paused.ToImmutableList();
    }
}
