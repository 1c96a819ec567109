/*
 * Counts URL resources in each total blocking time band using the wider cut-offs, paired with
 * isMobile true. The SQL puts each non-null value into status 0 (up to 200), status 1 (up to 600)
 * or status 2 (above that) and groups by status. Each group becomes one point, named and colored
 * by PerformanceMetricStrings.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class TbtAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
{
    public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Example: 600 is over 200 and meets the inclusive 600 limit, so it counts under status 1,
        // while 601 would be status 2.
        string query = @"SELECT
                                CASE
                                     WHEN TotalBlockingTime <= 200 THEN 0
                                     WHEN TotalBlockingTime <= 600 THEN 1
                                     ELSE 2
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TotalBlockingTime IS NOT NULL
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
                Name = PerformanceMetricStrings.TotalBlockingTimeString(item.Status, isMobile: true),
                Y = item.Urls,
                Color = PerformanceMetricStrings.GetColor(item.Status)
            });
        }

        return data;
    }
}
