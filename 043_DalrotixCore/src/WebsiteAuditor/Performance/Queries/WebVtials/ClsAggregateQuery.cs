/*
 * Counts URL resources in each cumulative layout shift band for a chart. The SQL puts each
 * non-null value into status 0 (up to 0.1), status 1 (up to 0.26) or status 2 (above that) and
 * groups by status. Each group becomes one series point, named and colored by
 * PerformanceMetricStrings.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class ClsAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
{
    public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Example: 0.2 fails the first test and passes the second, so it counts under status 1. A
        // status with no rows gives no point, and with no ORDER BY the points follow whatever
        // order the database returns.
        string query = @"SELECT
                                CASE
                                     WHEN CumulativeLayoutShift <= 0.1 THEN 0
                                     WHEN CumulativeLayoutShift <= 0.26 THEN 1
                                     ELSE 2
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE CumulativeLayoutShift IS NOT NULL
                                GROUP BY Status";

        List<MetricStatusItem> items = connection
            .Query<MetricStatusItem>(query, transaction: transaction)
            .AsList();

        List<ChartSeriesData> data = new List<ChartSeriesData>();

        // When no rows match, the method returns an empty list instead of null.
        if (items.Count == 0)
        {
            return data;
        }

        foreach (MetricStatusItem item in items)
        {
            data.Add(new ChartSeriesData
            {
                Name = PerformanceMetricStrings.CumulativeLayoutShiftString(item.Status),
                Y = item.Urls,
                Color = PerformanceMetricStrings.GetColor(item.Status)
            });
        }

        return data;
    }
}
