/*
 * Finds up to five pages that reference a given resource. The resource hash is matched against
 * Resource.UrlHash, and each row's ParentUrlHash is joined back to UrlResource to read that
 * parent's Url and Title. There is no ORDER BY, so the query does not fix which five rows come
 * back.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchUrlsLinkingToResourceQuery(long urlHash)
    : IDatabaseQuery<IEnumerable<Urls.UrlResource>>
{
    private readonly long _urlHash = urlHash;

    public IEnumerable<Urls.UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT u.Url, u.Title
                  FROM UrlResource u
                  JOIN Resource r ON u.UrlHash = r.ParentUrlHash
                  WHERE r.UrlHash = @UrlHash 
                  LIMIT 5";

        var options = new
        {
            UrlHash = _urlHash
        };

        return connection.Query<Urls.UrlResource>(sql, new DynamicParameters(options), transaction);
    }
}
