/*
 * Reads one page of the canonical URLs recorded under a parent URL hash. It also fills a readable
 * Type label from each row's CanonicalType enum.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public sealed class FetchCanonicalsQuery : IDatabaseQuery<List<FetchCanonicalsQuery.CanonicalUrl>>
{
    private readonly long _urlHash;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchCanonicalsQuery(long urlHash, int pageNumber = 1, int pageSize = 100)
    {
        _urlHash = urlHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<CanonicalUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page size and offset are integers written into the SQL text; only the hash travels as a
        // parameter.
        var queryTxt = $"SELECT Url, Type as CanonicalType FROM CanonicalUrl WHERE ParentUrlHash = @UrlHash LIMIT {_pageSize} ";

        if (_pageNumber > 1)
        {
            // Pages start at 1. For page 3 with size 100 the offset is (3 − 1) × 100 = 200, and
            // page 1 or lower gets no OFFSET.
            queryTxt += $" OFFSET {(_pageNumber - 1) * _pageSize}";
        }

        var result = connection.Query<CanonicalUrl>(queryTxt, 
            new { UrlHash = _urlHash }, 
            transaction: transaction).AsList();

        foreach (var item in result)
        {
            // Dapper fills only Url and CanonicalType, so Type stays null until this loop derives
            // it.
            item.Type = item.CanonicalType.ToString().SplitCamelCase();
        }

        return result;
    }


    public sealed record CanonicalUrl
    {
        public string Url { get; set; }
        public CanonicalType CanonicalType { get; set; }
        /// <summary>
        /// Display form of CanonicalType with its words split; Execute sets it after the query.
        /// </summary>
        public string Type { get; set; }
    }
}
