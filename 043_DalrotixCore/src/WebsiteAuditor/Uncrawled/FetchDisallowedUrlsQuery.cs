/*
 * Reads one Id range of UrlResource rows marked Disallowed and returns them as UncrawledUrl items,
 * each given the fixed reason "Disallowed" before SetSource is called on it.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled;

public sealed class FetchDisallowedUrlsQuery : IDatabaseQuery<IEnumerable<UncrawledUrl>>
{
    private readonly long _startId;
    private readonly long _endId;

    public FetchDisallowedUrlsQuery(long startId, long endId)
    {
        _startId = startId;
        _endId = endId;
    }

    public IEnumerable<UncrawledUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The range is half-open: startId 1 and endId 101 select Ids 1 through 100, so consecutive
        // ranges never share a row.
        var sql = $"SELECT Url, UrlSource FROM UrlResource WHERE Id >= {_startId} AND Id < {_endId} AND IndexableStatus = @IndexableStatus";
        var items = connection.Query<UncrawledUrl>(
            sql,
            new { IndexableStatus = IndexableStatus.Disallowed },
            transaction: transaction);

        // Dapper buffers results by default, so the objects changed here are the ones returned.
        foreach (var item in items)
        {
            item.Reason = "Disallowed";
            item.SetSource();
        }
        
        return items;
    }
}
