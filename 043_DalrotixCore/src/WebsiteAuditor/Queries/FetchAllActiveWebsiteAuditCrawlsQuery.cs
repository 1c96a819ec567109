/*
 * Reads one page of crawls for a single website audit, newest first by Id, leaving out rows whose
 * Status is in a fixed set of codes. The constructor adjusts the paging values, and Execute turns
 * them into LIMIT and OFFSET and runs the query on the caller's connection and transaction.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchAllActiveWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly long _websiteAuditId;

    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchAllActiveWebsiteAuditCrawlsQuery(long websiteAuditId, int pageSize, int pageIndex)
    {
        _websiteAuditId = websiteAuditId;
        // A page size of zero becomes 1, so LIMIT is never 0 for a zero input; any other value is
        // kept as given.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Pages count from 1: page 3 with size 20 gives skip (3 - 1) * 20 = 40.
        var skip = (_pageIndex - 1) * _pageSize;

        var query = $@"SELECT * FROM WebsiteAuditCrawl
                        WHERE WebsiteAuditId = @WebsiteAuditId AND NOT Status IN (17,18,19)
                        ORDER BY Id DESC
                        LIMIT {_pageSize} OFFSET {skip}";

        var audits = connection.Query<WebsiteAuditCrawl>(query, new
        {
            WebsiteAuditId = _websiteAuditId,
            Status = WebsiteAuditorStatus.DeleteRequested,
        }, transaction);

        return audits.ToImmutableList();
    }
}
