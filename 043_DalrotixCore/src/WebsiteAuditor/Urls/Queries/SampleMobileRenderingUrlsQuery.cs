/*
 * Picks URLs to sample for rendering. It returns null when no row matches the filter; otherwise it
 * returns root rows plus up to 100 random matching rows, with only Id and Url filled.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

public sealed class SampleMobileRenderingUrlsQuery : IDatabaseQuery<List<UrlResource>>
{
    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Counting first lets the method return null, rather than an empty list, when nothing
        // matches.
        var anyToRender = connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1", transaction: transaction) != 0;

        if (!anyToRender)
            return null;

        const int rowCount = 100;
        
        // Root rows are included whether or not they match the filter, so the list can hold more
        // than 100 entries.
        var sql =
            $@"SELECT Id, Url FROM UrlResource WHERE IsRoot OR Id IN (SELECT Id FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND FoundInCrawl = 1 ORDER BY RANDOM() LIMIT {rowCount})";

        return connection.Query<UrlResource>(sql, transaction: transaction).AsList();
    }
}
