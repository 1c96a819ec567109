/*
 * Pages through URLs whose rows have ContainsFormHttpsToHttp set along with fixed UrlType,
 * CrawlStatus and ContentType values, and returns each Url with its UrlHash.
 */
using System.Data;
using System.Text;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class FetchUrlsWithHttpFormsQuery(
    int pageNumber = 0,
    int pageSize = 50
) : IDatabaseQuery<IEnumerable<FetchUrlsWithHttpFormsQuery.UrlsWithHttpForms>>
{
    private readonly int _pageNumber = pageNumber;
    private readonly int _pageSize = pageSize;

    public IEnumerable<UrlsWithHttpForms> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        StringBuilder sql = new($"SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND ContainsFormHttpsToHttp = 1 LIMIT {this._pageSize}");
        
        var rowOffset = 0;
        // Pages count from 1, so page 0 or 1 gives offset 0, and page 3 with size 50 gives (3 - 1)
        // * 50 = 100. A negative page also keeps offset 0.
        if (_pageNumber > 0)
        {
            rowOffset = (_pageNumber - 1) * _pageSize;
        }
        
        if (rowOffset > 0)
        {
            sql.Append(" OFFSET " + rowOffset);
        }
            
        return connection.Query<UrlsWithHttpForms>(sql.ToString(), transaction: transaction);
    }
    
    public sealed record UrlsWithHttpForms
    {
        public string Url { get; set; } = null!;
        
        /// <summary>
        /// JSON serialization of the hash goes through LongToStringConverter.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
    }
}
