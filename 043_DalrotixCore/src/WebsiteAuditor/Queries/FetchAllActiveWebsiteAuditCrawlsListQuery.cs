/*
 * Returns one page of a website audit's crawls, newest Id first, leaving out crawls that are
 * cancel-requested, cancelled, delete-requested or deleting. The page index starts at 1, and the
 * constructor turns a zero size or index into 1 before Execute computes the offset. Columns come
 * from WebsiteAuditCrawlListQueryFactory.ColumnNames, and rows are returned as an immutable list.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchAllActiveWebsiteAuditCrawlsListQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawlListItem>>
{
    private readonly long _websiteAuditId;
    private readonly int _pageSize;
    private readonly int _pageIndex;

    public FetchAllActiveWebsiteAuditCrawlsListQuery(long websiteAuditId, int pageSize, int pageIndex)
    {
        _websiteAuditId = websiteAuditId;
        // A zero page size would return no rows, so it becomes 1.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        // A zero index would give offset (0 - 1) * size, which is negative, so it becomes 1.
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawlListItem> Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // Index 3 with size 20 gives offset 40, which skips the first two pages.
        var offset = (_pageIndex - 1) * _pageSize;

        // Dapper expands this array bound to NOT IN @Statuses into one parameter per element.
        var ids = new WebsiteAuditorStatus[]
        {
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.Cancelled,
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // Page size and offset are integers written straight into the SQL text, while the audit id
        // and the statuses are bound as parameters.
        return connection.Query<WebsiteAuditCrawlListItem>($@"SELECT
                                                                    {WebsiteAuditCrawlListQueryFactory.ColumnNames}
                                                                FROM
                                                                    WebsiteAuditCrawl
                                                                WHERE
                                                                    WebsiteAuditId = @WebsiteAuditId
                                                                    AND Status NOT IN @Statuses
                                                                ORDER BY
                                                                    Id DESC
                                                                LIMIT
                                                                    {_pageSize} OFFSET {offset}",
            new
            {
                WebsiteAuditId = _websiteAuditId,
                Status = WebsiteAuditorStatus.DeleteRequested,
                Statuses = ids
            },
            transaction).ToImmutableList();
    }
}
