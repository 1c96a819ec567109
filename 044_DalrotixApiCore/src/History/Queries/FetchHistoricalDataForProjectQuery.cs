/*
 * Loads every history row of one project, full serialized summary included and ordered by Id, so
 * the history list can filter, sort and page them in memory.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.Core.Api.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.History.Queries;

/// <summary>
/// Every crawl-history row of a project, serialized summary included, in id order.
/// </summary>
public sealed class FetchHistoricalDataForProjectQuery(long websiteAuditId)
    : IDatabaseQuery<IReadOnlyList<WebsiteAuditHistoricalData>>
{
    public IReadOnlyList<WebsiteAuditHistoricalData> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // SELECT * also brings each row's SerializedData, so read cost grows with snapshot count
        // and payload size.
        var rows = connection.Query<WebsiteAuditHistoricalData>(
            "SELECT * FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId ORDER BY Id",
            new { WebsiteAuditId = websiteAuditId },
            transaction);

        // Returned as an immutable list, so callers cannot change the shared result.
        return rows.ToImmutableList();
    }
}
