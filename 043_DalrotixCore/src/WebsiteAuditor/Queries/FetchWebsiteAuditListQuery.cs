/*
 * Returns one page of non-imported audits as WebsiteAuditListItem rows, selecting only the listed
 * columns instead of every column. Audits whose LatestStatus is DeleteRequested or Deleting are
 * hidden. The sort puts favourites first, then the most recently crawled.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditListQuery : IDatabaseQuery<IImmutableList<WebsiteAuditListItem>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;

    public FetchWebsiteAuditListQuery(int pageSize, int pageIndex)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditListItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // pageIndex 4 with pageSize 25 gives OFFSET 75, so the page starts at the 76th row.
        var startIndex = (_pageIndex - 1) * _pageSize;

        // IsFavorite DESC puts favourites ahead of the rest, and within each group LastCrawled
        // DESC puts the newest first; rows are mapped to properties by these column names.
        var sql = $@"SELECT
                        Id,
                        LatestWebsiteAuditCrawlId,
                        Url,
                        NumberOfCrawls,
                        DataSize,
                        LastCrawled,
                        Name,
                        Imported,
                        IsFavorite,
                        Scheduled,
                        SerializedSettings
                    FROM
                        WebsiteAudit
                    WHERE
                        LatestStatus NOT IN @States
                        AND Imported = 0
                    ORDER BY
                        IsFavorite DESC,
                        LastCrawled DESC
                    LIMIT
                        {_pageSize} OFFSET {startIndex}";

        var results =
            connection.Query<WebsiteAuditListItem>(sql, new { States = statuses },
                commandType: CommandType.Text, transaction: transaction);

        return results.ToImmutableList();
    }
}
