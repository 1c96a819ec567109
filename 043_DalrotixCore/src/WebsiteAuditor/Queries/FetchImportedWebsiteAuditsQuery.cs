/*
 * Lists imported crawls one page at a time, newest Created first, skipping crawls whose status is
 * DeleteRequested or Deleting.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchImportedWebsiteAuditsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchImportedWebsiteAuditsQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands this list for IN @States into one bound value per status.
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting,
        };
        // A page index of zero is mapped to 1 in the constructor, so the first page starts at
        // offset 0; page 2 of size 15 skips 15 rows.
        var skip = (_pageIndex - 1) * _pageSize;
        const string query = @"SELECT * FROM WebsiteAuditCrawl
                        WHERE Imported = 1 AND Status NOT IN @States
                        ORDER BY Created DESC";

        // LIMIT and OFFSET are appended to the constant query text at run time.
        var imported = connection.Query<WebsiteAuditCrawl>($"{query} LIMIT {_pageSize} OFFSET {skip}", new { States = states }, transaction);

        return imported.ToImmutableList();
    }
}
