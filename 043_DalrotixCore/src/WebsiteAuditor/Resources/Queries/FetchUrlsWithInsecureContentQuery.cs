/*
 * Pages through URL records that meet fixed status filters and have a positive
 * UnsecuredResourceCount. It builds a LIMIT/OFFSET SQL string and runs it with Dapper on the
 * caller's connection and transaction. Each row is mapped to a record holding Url and UrlHash.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchUrlsWithInsecureContentQuery(
    int pageNumber = 0,
    int pageSize = 50)
    : IDatabaseQuery<IEnumerable<FetchUrlsWithInsecureContentQuery.UrlsWithInsecureContent>>
{
    private readonly int _pageNumber = pageNumber;
    private readonly int _pageSize = pageSize;

    public IEnumerable<UrlsWithInsecureContent> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = $"SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND UnsecuredResourceCount > 0 LIMIT {_pageSize}";
        var offset = 0;

        if (_pageNumber > 0)
        {
            // Page numbers count from 1, so page 0 and page 1 both read from the first row; page 3
            // with size 50 skips 100 rows.
            offset = (_pageNumber - 1) * _pageSize;
        }

        // Append the OFFSET only if it's greater than 0
        if (offset > 0)
        {
            sql += $" OFFSET {offset}";
        }
        
        // The transaction is passed, so this query runs inside the caller's transaction.
        return connection.Query<UrlsWithInsecureContent>(sql, transaction: transaction);
    }

    /// <summary>
    /// Dapper fills these properties by matching the selected column names Url and UrlHash.
    /// </summary>
    public sealed record UrlsWithInsecureContent
    {
        public string Url { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
    }
}
