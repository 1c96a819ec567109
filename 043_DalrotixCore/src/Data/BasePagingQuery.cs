/*
 * Base for list queries that run a subclass's SQL through Dapper and append page-based LIMIT and
 * OFFSET clauses. A page size of zero or less returns every row. Page 3 with size 100 appends
 * LIMIT 100 OFFSET 200, while page 1 appends no OFFSET.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.Data;

public abstract class BasePagingQuery<T> : IDatabaseQuery<List<T>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    protected BasePagingQuery(int pageNumber = 1, int pageSize = 100)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public abstract List<T> Execute(IDbConnection connection, IDbTransaction transaction);

    protected List<T> ExecuteAndAppendPaging(IDbConnection connection, IDbTransaction transaction, string sql, object param)
    {
        if (_pageSize > 0)
        {
            sql += $" LIMIT {_pageSize} ";

            if (_pageNumber > 1)
            {
                var offset = (_pageNumber - 1) * _pageSize;
                sql += $" OFFSET {offset}";
            }
        }

        return connection.Query<T>(sql, param, transaction).AsList();
    }
}
