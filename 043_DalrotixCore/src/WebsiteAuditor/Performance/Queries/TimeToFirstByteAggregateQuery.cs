/*
 * Builds a pie chart showing how many URL resources fall into each stored time-to-first-byte speed
 * class. One SQL query groups UrlResource rows by their TimeToFirstByteSpeed value, and each group
 * becomes one slice. SpeedToString supplies each slice's label and color.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries;

public class TimeToFirstByteAggregateQuery : ISavedDatabaseQuery<PieChartSeries>
{
    public PieChartSeries Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Rows with a null speed class are left out, and ORDER BY keeps the slices in ascending
        // speed-value order.
        string query = @"SELECT TimeToFirstByteSpeed, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE TimeToFirstByteSpeed IS NOT NULL
                        GROUP BY TimeToFirstByteSpeed
                        ORDER BY TimeToFirstByteSpeed";

        List<TimeToFirstByteSpeedItem> items = connection
            .Query<TimeToFirstByteSpeedItem>(query, transaction: transaction)
            .AsList();

        PieChartSeries pl = new PieChartSeries();

        // When no rows match, the method returns an empty series instead of null.
        if (items.Count == 0)
        {
            return pl;
        }

        foreach (TimeToFirstByteSpeedItem item in items)
        {
            pl.AddData(
                SpeedToString.TimeToFirstByteString(item.TimeToFirstByteSpeed),
                item.Urls,
                SpeedToString.GetColor(item.TimeToFirstByteSpeed)
            );
        }

        return pl;
    }

    /// <summary>
    /// Dapper maps the TimeToFirstByteSpeed and Urls columns onto these properties by name, so the
    /// SQL aliases must match them.
    /// </summary>
    private class TimeToFirstByteSpeedItem
    {
        public Speed TimeToFirstByteSpeed { get; set; }

        public int Urls { get; set; }
    }
}
