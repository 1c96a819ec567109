/*
 * Returns UrlHash and CrawlStatus as UrlCompare records for UrlResource rows whose Id falls in a
 * half-open range.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.History.Queries;

public sealed class FetchUrlsToCompareQuery : IDatabaseQuery<IEnumerable<UrlCompare>>
{
    private readonly long _fromId;
    private readonly long _toId;

    public FetchUrlsToCompareQuery(long fromId, long toId)
    {
        this._fromId = fromId;
        this._toId = toId;
    }

    public IEnumerable<UrlCompare> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // fromId is included and toId is excluded, so 1 and 101 return Ids 1 through 100, and a
        // toId at or below fromId returns nothing.
        var sql = $@"SELECT UrlHash, CrawlStatus FROM UrlResource WHERE Id >= {this._fromId} AND Id < {this._toId}";

        return connection.Query<UrlCompare>(sql);
    }
}
