/*
 * Lists the parent pages of CanonicalUrl rows that point at a given URL hash, one page at a time.
 * The SQL joins CanonicalUrl to UrlResource on ParentUrlHash and excludes rows where a page points
 * at itself. Dapper maps each row into the nested CanonicalUrl record, and a readable Type label
 * is then filled in from the CanonicalType enum.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public sealed class FetchIncomingCanonicalsQuery : IDatabaseQuery<List<FetchIncomingCanonicalsQuery.CanonicalUrl>>
{
    private readonly long _urlHash;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchIncomingCanonicalsQuery(
        long urlHash,
        int pageNumber = 1,
        int pageSize = 100)
    {
        _urlHash = urlHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<CanonicalUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = $@"SELECT u.Url, c.Type as CanonicalType
                         FROM CanonicalUrl c
                         INNER JOIN UrlResource u ON u.UrlHash = c.ParentUrlHash
                         WHERE c.UrlHash = @UrlHash AND c.ParentUrlHash <> @UrlHash LIMIT {_pageSize} ";

        // Page 1 gets no OFFSET. For page 3 with the default size of 100, the offset is (3 - 1) *
        // 100 = 200, so rows 201 to 300 are returned.
        if (_pageNumber > 1)
        {
            sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";
        }

        var all = connection.Query<CanonicalUrl>(sql, new { UrlHash = _urlHash }, transaction).AsList();

        foreach (var item in all)
        {
            // Type is not selected by the SQL. It is derived here from the enum name through
            // SplitCamelCase, after Dapper has set CanonicalType from the aliased column.
            item.Type = item.CanonicalType.ToString().SplitCamelCase();
        }

        return all;
    }

    public sealed record CanonicalUrl
    {
        public string Url { get; set; }
        public CanonicalType CanonicalType { get; set; }
        public string Type { get; set; }
    }
}
