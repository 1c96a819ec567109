/*
 * Lists external hosts by how many external UrlResource rows each has, largest first, one page at
 * a time. Each result row is mapped to an ExternalDomain by Dapper.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class ExternalDomainsQuery : IDatabaseQuery<List<ExternalDomain>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public ExternalDomainsQuery(long websiteAuditCrawlId, int pageNumber = 0, int pageSize = 25)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<ExternalDomain> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var topCount = @"SELECT u.Host as Domain, COUNT(u.Host) as Links
                                    FROM UrlResource u
                                    WHERE u.UrlType = @UrlType
                                    GROUP BY u.Host
                                    ORDER BY Links DESC
                                    LIMIT @PageSize ";

        // Page numbers are 1-based and 0 is treated like 1. For example, page 3 with size 25 gives
        // a skip of 50, while pages 0 and 1 both start at row 0.
        var skip = 0;
        if (_pageNumber > 0)
            skip = (_pageNumber - 1) * _pageSize;

        // OFFSET is appended only when rows are skipped; Skip is still sent as a parameter in
        // every case.
        if (skip > 0)
            topCount += @" OFFSET @Skip";

        return connection.Query<ExternalDomain>(topCount,
                new { UrlType = UrlType.External, PageSize = _pageSize, Skip = skip }, transaction: transaction)
            .AsList();
    }
}

/// <summary>
/// The query's column aliases, Domain and Links, bind to these properties by name.
/// </summary>
public sealed record ExternalDomain
{
    public string Domain { get; set; }
    public int Links { get; set; }
}
