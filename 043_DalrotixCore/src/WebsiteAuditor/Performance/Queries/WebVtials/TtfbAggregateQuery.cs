/*
 * Counts URL resources in each time-to-first-byte band for a chart series. The SQL puts each value
 * into status 0 (up to 200), status 1 (up to 600) or status 2 (above that) and groups by status.
 * Each group becomes one point, labeled by TimeToFirstByteString, which takes no mobile flag.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class TtfbAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
{
    public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only rows with UrlType 0, CrawlStatus 1, ContentType 1 and a non-null value are counted.
        // TtfbAverageQuery filters only on null, so the chart and the average can cover different
        // rows. Example: 450 lands in status 1.
        string query = @"SELECT
                                CASE
                                     WHEN TimeToFirstByte <= 200 THEN 0
                                     WHEN TimeToFirstByte <= 600 THEN 1
                                     ELSE 2
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TimeToFirstByte IS NOT NULL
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
                Name = PerformanceMetricStrings.TimeToFirstByteString(item.Status),
                Y = item.Urls,
                Color = PerformanceMetricStrings.GetColor(item.Status)
            });
        }

        return data;
    }
}
