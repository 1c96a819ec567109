/*
 * Returns one page of the distinct UrlResource rows whose UrlHash appears in Resource rows that
 * have the given parent hash. The page size and page number are written into the SQL text, and
 * only the URL hash is sent as a parameter.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Utilities;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchResourcesByUrlHashQuery : IDatabaseQuery<List<UrlResource>>
{
    private readonly long _urlHash;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchResourcesByUrlHashQuery(long urlHash, int pageNumber = 1, int pageSize = 100)
    {
        _urlHash = urlHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @$"SELECT DISTINCT u.Id, u.Url, u.ContentType, u.HttpContentType
                        FROM Resource r
                        JOIN UrlResource u ON r.UrlHash = u.UrlHash
                        WHERE r.ParentUrlHash = @UrlHash LIMIT {_pageSize}";

        // Page 1 needs no OFFSET. Page 3 with size 100 adds OFFSET 200, which SQLite accepts after
        // the LIMIT clause.
        if (_pageNumber > 1)
        {
            sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";
        }

        // Only Id, Url, ContentType and HttpContentType are selected, so the other UrlResource
        // properties keep their defaults.
        return connection.Query<UrlResource>(sql, new { UrlHash = _urlHash }, transaction).AsList();
    }
}
