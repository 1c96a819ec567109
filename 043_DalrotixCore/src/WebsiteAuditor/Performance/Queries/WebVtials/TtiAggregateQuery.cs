/*
 * Counts URL resources in each time-to-interactive band using the wider cut-offs, paired with
 * isMobile true. The SQL puts each non-null value into status 0 (up to 3785), status 1 (up to
 * 7350) or status 2 (above that) and groups by status. Each group becomes one point, named and
 * colored by PerformanceMetricStrings.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class TtiAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
{
    public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Example: 8000 fails both tests and falls to ELSE, so it counts under status 2.
        string query = @"SELECT
                                CASE
                                     WHEN TimeToInteractive <= 3785 THEN 0
                                     WHEN TimeToInteractive <= 7350 THEN 1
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
                Name = PerformanceMetricStrings.TimeToInteractiveString(item.Status, isMobile: true),
                Y = item.Urls,
                Color = PerformanceMetricStrings.GetColor(item.Status)
            });
        }

        return data;
    }
}
