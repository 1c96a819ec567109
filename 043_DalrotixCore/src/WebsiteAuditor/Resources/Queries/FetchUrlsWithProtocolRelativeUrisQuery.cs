/*
 * Pages through URL records that meet fixed status filters and have a positive
 * ProtocolRelativeResources count. The paging and execution match the insecure-content query: a
 * LIMIT/OFFSET SQL string run through Dapper inside the caller's transaction.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchUrlsWithProtocolRelativeUrisQuery(
    int pageNumber = 0,
    int pageSize = 50)
    : IDatabaseQuery<IEnumerable<FetchUrlsWithProtocolRelativeUrisQuery.UrlsWithProtocolRelativeUris>>
{
    private readonly int _pageNumber = pageNumber;
    private readonly int _pageSize = pageSize;

    public IEnumerable<UrlsWithProtocolRelativeUris> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The page size is inserted into the SQL text rather than sent as a parameter.
        var sql = $"SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND ProtocolRelativeResources > 0 LIMIT {_pageSize}";
        var offset = 0;
        
        if (_pageNumber > 0)
        {
            // Example: page 2 with size 20 gives offset 20, so rows 21 to 40 are returned.
            offset = (_pageNumber - 1) * _pageSize;
        }

        // Append the OFFSET only if it's greater than 0
        if (offset > 0)
        {
            sql += $" OFFSET {offset}";
        }
        
        // The caller's transaction is passed, so this query runs inside it.
        return connection.Query<UrlsWithProtocolRelativeUris>(sql, transaction: transaction);
    }

    /// <summary>
    /// Rows are mapped to this record by column name, so Url and UrlHash must match the SELECT
    /// list.
    /// </summary>
    public sealed record UrlsWithProtocolRelativeUris
    {
        public string Url { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
    }
}
