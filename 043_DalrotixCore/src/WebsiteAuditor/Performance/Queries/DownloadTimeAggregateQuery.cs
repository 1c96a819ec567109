/*
 * Counts URLs that have a download speed, grouped by speed band, and turns each group into one
 * labelled, coloured pie slice. Rows are ordered by the speed value, so slices are added in that
 * order. With no rows, an empty PieChartSeries is returned.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class DownloadTimeAggregateQuery : ISavedDatabaseQuery<PieChartSeries>
    {
        public PieChartSeries Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var data = connection.Query<DownloadSpeedItem>(
                @"SELECT DownloadSpeed, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE DownloadSpeed IS NOT NULL
                        GROUP BY DownloadSpeed
                        ORDER BY DownloadSpeed",
                transaction: transaction).AsList();

            var chart = new PieChartSeries();

            if (data.Count == 0)
            {
                return chart;
            }

            foreach (var item in data)
            {
                chart.AddData(SpeedToString.DownloadString(item.DownloadSpeed), item.Urls, SpeedToString.GetColor(item.DownloadSpeed));
            }

            return chart;
        }

        private class DownloadSpeedItem
        {
            /// <summary>
            /// Dapper maps the stored DownloadSpeed column onto this enum.
            /// </summary>
            public Speed DownloadSpeed { get; set; }
            public int Urls { get; set; }
        }
    }
}
