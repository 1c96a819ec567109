/*
 * Base for paged UrlResource queries: a subclass builds SQL and parameters in Execute and hands
 * them to ExecuteAndAppendPaging, which appends LIMIT and OFFSET from the constructor's page
 * settings and runs the query through Dapper within the caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public abstract class BaseUrlResourceQuery : IDatabaseQuery<List<UrlResource>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public abstract List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction);

    public long WebsiteAuditCrawlId { get; }

    protected BaseUrlResourceQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100)
    {
        WebsiteAuditCrawlId = websiteAuditCrawlId;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    protected List<UrlResource> ExecuteAndAppendPaging(
        IDbConnection connection,
        IDbTransaction transaction,
        string sql,
        object param)
    {
        // A page size of zero or less returns every row, unpaged.
        if (_pageSize > 0)
        {
            sql += $" LIMIT {_pageSize} ";
            if (_pageNumber > 1)
            {
                // Pages are 1-based, so page 3 of size 100 skips 200 rows.
                var offset = (_pageNumber - 1) * _pageSize;
                sql += $" OFFSET {offset}";
            }
        }

        return connection.Query<UrlResource>(sql, param, transaction)
            .AsList();
    }
}
