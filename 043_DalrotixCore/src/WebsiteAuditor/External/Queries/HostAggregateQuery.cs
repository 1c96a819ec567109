using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.External.Queries;

/// <summary>
/// Host aggregate query.
/// </summary>
public class HostAggregateQuery : BasePagingQuery<PropertyCountItem>
{
    private readonly long _websiteAuditCrawlId;

    /// <summary>
    /// Initializes a new instance of the <see cref="HostAggregateQuery"/> class.
    /// </summary>
    /// <param name="websiteAuditCrawlId">The website audit id.</param>
    /// <param name="pageNumber">What page of results to fetch.</param>
    /// <param name="pageSize">Result count limit.</param>
    public HostAggregateQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100) : base(pageNumber, pageSize)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    /// <inheritdoc />
    public override List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Counts internal URLs per host, largest first. Hosts with equal counts have no defined
        // order, so their positions can differ between pages.
        var sql = @"SELECT Host as Name, COUNT(0) as Count
                                 FROM UrlResource
                                 WHERE UrlType = 0
                                 GROUP BY Host
                                 ORDER BY COUNT(0) DESC";

        // The base class appends the paging clause. Rows are then fetched with the CrawlId
        // parameter passed in.
        return base.ExecuteAndAppendPaging(connection, transaction, sql, new { CrawlId = this._websiteAuditCrawlId });
    }
}
