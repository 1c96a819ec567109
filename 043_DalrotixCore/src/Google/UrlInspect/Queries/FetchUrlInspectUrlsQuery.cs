/*
 * Selects the internal HTML URL rows that still lack a URL Inspection fetch status, returning at
 * most 2000. It first counts the candidates with the same filters. When there are more than 2000,
 * it keeps those with the highest InternalFollowedInlinkUrlPercentile.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public sealed class FetchUrlInspectUrlsQuery : IDatabaseQuery<IEnumerable<UrlResource>>
{
    private readonly bool _includeSubdomains;

    public FetchUrlInspectUrlsQuery(bool includeSubdomains)
    {
        _includeSubdomains = includeSubdomains;
    }

    public IEnumerable<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // With subdomains included this stays empty. Otherwise the filter also drops rows whose
        // IsSubDomain is NULL, because in SQL `NULL <> 1` is not true.
        var subdomainSql = string.Empty;
        if (!_includeSubdomains)
        {
            subdomainSql = " AND IsSubDomain <> 1 ";
        }

        // If there are less than 2000 HTML urls, get all of them that have not been fetched
        var count = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 " + subdomainSql + " AND UrlInspectFetched IS NULL", null, transaction);
        if (count <= 2000)
            return connection.Query<UrlResource>("SELECT Id, Url, FoundInSitemap FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 " + subdomainSql + " AND UrlInspectFetched IS NULL LIMIT 2000", null, transaction);

        // Example: with 5000 candidates, this returns the 2000 ranked highest by
        // InternalFollowedInlinkUrlPercentile and leaves the other 3000 for a later run.
        return connection.Query<UrlResource>("SELECT Id, Url, FoundInSitemap FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 " + subdomainSql + " AND UrlInspectFetched IS NULL ORDER BY InternalFollowedInlinkUrlPercentile DESC LIMIT 2000", null, transaction);

    }
}
