/*
 * Counts URL resources in each time-to-interactive band using the desktop cut-offs, for a chart
 * series. The SQL puts each non-null value into status 0 (up to 2468), status 1 (up to 4500) or
 * status 2 (above that) and groups by status. Each group becomes one point, labeled by
 * PerformanceMetricStrings with isMobile false.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class TtiAggregateDesktopQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
{
    public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Example: 3000 is over 2468 but within 4500, so it lands in status 1. TtiAggregateQuery
        // buckets the same column with wider limits.
        string query = @"SELECT
                                CASE
                                     WHEN TimeToInteractive <= 2468 THEN 0
                                     WHEN TimeToInteractive <= 4500 THEN 1
                                     ELSE 2
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TimeToInteractive IS NOT NULL
                                GROUP BY Status";

        List<MetricStatusItem> items = connection
            .Query<MetricStatusItem>(query, transaction: transaction)
            .AsList();

        List<ChartSeriesData> data = new List<ChartSeriesData>();

        // When no rows match, the method returns an empty list, and a status with no rows gives no
        // point.
        if (items.Count == 0)
        {
            return data;
        }

        foreach (MetricStatusItem item in items)
        {
            data.Add(new ChartSeriesData
            {
                Name = PerformanceMetricStrings.TimeToInteractiveString(item.Status, isMobile: false),
                Y = item.Urls,
                Color = PerformanceMetricStrings.GetColor(item.Status)
            });
        }

        return data;
    }
}
