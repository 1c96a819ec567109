/*
 * Fetches the UrlHash and CrawlStatus of the UrlResource row matching a URL hash, or null when
 * none matches.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.History.Queries;

public sealed class GetUrlToCompareQuery : IDatabaseQuery<UrlCompare>
{
    private readonly long _urlHash;

    public GetUrlToCompareQuery(long urlHash)
    {
        this._urlHash = urlHash;
    }

    public UrlCompare Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // LIMIT 1 keeps a single row even if the hash occurs more than once.
        var sql = $@"SELECT UrlHash, CrawlStatus FROM UrlResource WHERE UrlHash = {this._urlHash} LIMIT 1";

        return connection.Query<UrlCompare>(sql).FirstOrDefault();
    }
}
