/*
 * Returns the same page of not-imported crawls as the list query, but as full WebsiteAuditCrawl
 * entities read with SELECT * from the crawl table alone, with no audit join or column aliasing.
 * Paging, the zero-to-one defaults and the two status filters are the same as in that query.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditCrawlsNotRunningQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;
    private readonly long _websiteAuditId;

    public FetchWebsiteAuditCrawlsNotRunningQuery(int pageSize, int pageIndex, long websiteAuditId = 0)
    {
        // A zero page size or page index becomes 1; the index is 1-based.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
        _websiteAuditId = websiteAuditId;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page index 2 with page size 10 gives offset 10, so rows 11 to 20 are returned.
        var startIndex = (_pageIndex - 1) * _pageSize;

        IEnumerable<WebsiteAuditCrawl> list;

        if (_websiteAuditId > 0)
        {
            // These states are excluded from the per-audit listing; any status not in this list is
            // returned.
            var states = new List<WebsiteAuditorStatus>
            {
                WebsiteAuditorStatus.Initializing,
                WebsiteAuditorStatus.Starting,
                WebsiteAuditorStatus.Running,
                WebsiteAuditorStatus.PauseRequested,
                WebsiteAuditorStatus.ResumeRequested,
                WebsiteAuditorStatus.Resuming,
                WebsiteAuditorStatus.StopRequested,
                WebsiteAuditorStatus.CancelRequested,
                WebsiteAuditorStatus.DeleteRequested,
                WebsiteAuditorStatus.Deleting
            };

            // The two fragments form one statement; page size and offset are inlined as integers,
            // while the audit id and states stay parameters.
            var sql = "SELECT * FROM WebsiteAuditCrawl WHERE Imported = 0 AND ";
            sql += $" WebsiteAuditId = @WebsiteAuditId AND Status NOT IN @States ORDER BY Id DESC LIMIT {_pageSize} OFFSET {startIndex}";
            list = connection.Query<WebsiteAuditCrawl>(sql, new
            {
                States = states,
                WebsiteAuditId = _websiteAuditId
            }, commandType: CommandType.Text, transaction: transaction);
        }
        else
        {
            // Without an audit id, only Finished crawls across every audit are paged, newest id
            // first.
            var sql = $"SELECT * FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status = @Status ORDER BY Id DESC LIMIT {_pageSize} OFFSET {startIndex}";
            list = connection.Query<WebsiteAuditCrawl>(sql, new
            {
                Status = WebsiteAuditorStatus.Finished
            }, commandType: CommandType.Text, transaction: transaction);
        }

        return list.ToImmutableList();
    }
}
