/*
 * Lists one page of audits offered for comparison: those with at least one crawl, plus every
 * imported audit whatever its crawl count.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsForCompareQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;

    public FetchWebsiteAuditsForCompareQuery(int pageSize, int pageIndex)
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

        var startIndex = (_pageIndex - 1) * _pageSize;

        // ORDER BY Imported puts non-imported audits (0) before imported ones (1), then sorts by
        // Name and URL. The WHERE clause has no status condition, so audits in deletion statuses
        // are included.
        var sql = $"SELECT * FROM WebsiteAudit WHERE NumberOfCrawls > 0 OR Imported = 1 ORDER BY Imported, Name, URL LIMIT {_pageSize} OFFSET {startIndex}";

        var results = connection.Query<WebsiteAudit>(sql, new
        {
            States = statuses
        }, commandType: CommandType.Text, transaction: transaction);

        return results.ToImmutableList();
    }
}
