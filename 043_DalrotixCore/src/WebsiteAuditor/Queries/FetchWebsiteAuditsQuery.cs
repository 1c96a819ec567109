/*
 * Returns one page of non-imported audits as full WebsiteAudit rows, hiding those whose
 * LatestStatus is DeleteRequested or Deleting and sorting favourites first, then by latest crawl.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;

    public FetchWebsiteAuditsQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // Zero paging inputs were already raised to 1, so page 1 starts at offset 0, and page 2
        // with a page size of 30 starts at offset 30.
        var startIndex = (_pageIndex - 1) * _pageSize;
        var sql = $"SELECT * FROM WebsiteAudit WHERE LatestStatus NOT IN @States AND Imported = 0 ORDER BY IsFavorite DESC, LastCrawled DESC LIMIT {_pageSize} OFFSET {startIndex}";

        var results = connection.Query<WebsiteAudit>(sql, new
        {
            States = statuses
        }, commandType: CommandType.Text, transaction: transaction);

        return results.ToImmutableList();
    }
}
