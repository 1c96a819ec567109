/*
 * Pages through every crawl of one audit, imported or not, newest Id first, skipping crawls whose
 * status is in WebsiteAuditorStatuses.DeletionStatuses.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly long _websiteAuditId;
    private readonly int _pageSize;
    private readonly int _pageIndex;

    /// <summary>
    /// The audit id is required here and has no zero-means-all branch; zero paging values become 1.
    /// </summary>
    public FetchWebsiteAuditCrawlsQuery(long websiteAuditId, int pageSize, int pageIndex)
    {
        _websiteAuditId = websiteAuditId;
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = WebsiteAuditorStatuses.DeletionStatuses;
        var startIndex = (_pageIndex - 1) * _pageSize;
        var sql = $"SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId ";
        // No Imported filter is applied here. pageIndex 2 with pageSize 10 gives OFFSET 10.
        sql += $"AND Status NOT IN @States ORDER BY Id DESC LIMIT {_pageSize} OFFSET {startIndex}";
        var list = connection.Query<WebsiteAuditCrawl>(sql, new
        {
            WebsiteAuditId = _websiteAuditId,
            States = statuses
        }, commandType: CommandType.Text, transaction: transaction);

        return list.ToImmutableList();
    }
}
