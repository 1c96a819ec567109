/*
 * Reads one page of crawl rows for a single audit, newest Id first, and returns them as an
 * immutable list.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchAllWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly long _websiteAuditId;

    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchAllWebsiteAuditCrawlsQuery(long websiteAuditId, int pageSize, int pageIndex)
    {
        _websiteAuditId = websiteAuditId;
        // A zero page size or index becomes 1, so index 0 reads the same first page as index 1.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page indexes start at 1: index 3 with size 20 skips 40 rows and returns rows 41 to 60.
        var skip = (_pageIndex - 1) * _pageSize;
        
        // Size and offset are integers written into the SQL text, while the audit id is sent as a
        // parameter.
        var query = $@"SELECT * FROM WebsiteAuditCrawl
                        WHERE WebsiteAuditId = @WebsiteAuditId
                        ORDER BY Id DESC
                        LIMIT {_pageSize} OFFSET {skip}";

        var command = new CommandDefinition(query, new { WebsiteAuditId = _websiteAuditId }, transaction);

        return connection.Query<WebsiteAuditCrawl>(command).ToImmutableList();
    }
}
