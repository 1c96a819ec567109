using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

/// <summary>
/// Counts URLs per status code for codes 100 to 600 inclusive. Rows are grouped by depth as well,
/// so one status can appear once for each depth, and each row carries its depth.
/// </summary>
public sealed class HttpStatusAggregateByDepthQuery : IDatabaseQuery<List<HttpStatusAggregateByDepthQuery.HttpStatusDepthItem>>
{
    private readonly long _websiteAuditCrawlId;

    public HttpStatusAggregateByDepthQuery(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public List<HttpStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT Depth, HttpStatus as Name, COUNT(0) as Count
                                           FROM UrlResource
                                           WHERE HttpStatus BETWEEN 100 AND 600
                                           GROUP BY Depth, HttpStatus";

        return connection.Query<HttpStatusDepthItem>(sql, transaction: transaction).AsList();
    }

    /// <summary>
    /// URL count for one status code at one depth; Depth is null for URLs with no depth.
    /// </summary>
    public sealed record HttpStatusDepthItem
    {
        public int? Depth { get; set; }

        public string Name { get; set; } = string.Empty;

        public int Count { get; set; }
    }
}
