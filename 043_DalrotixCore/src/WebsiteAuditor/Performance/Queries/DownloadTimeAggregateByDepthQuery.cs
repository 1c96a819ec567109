/*
 * Counts URLs for each crawl-depth bucket and download speed, then turns the counts into chart
 * data with one category per depth and one series per speed. The SQL puts depths of 10 or more
 * into 10 and null depths into the 5000000 sentinel. Execute finds the largest bucket, which sets
 * the number of category labels and the length of four zero-filled per-speed lists. It then adds
 * each row's count into its slot and makes every list a named series. With no rows, the chart
 * comes back with an empty category list.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class DownloadTimeAggregateByDepthQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
    {
        public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // AsList materialises the rows once, because the loops below walk them twice.
            var data = connection.Query<DownloadSpeedAggregate>(
                @"SELECT CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, DownloadSpeed, COUNT(0) as Urls
                                 FROM UrlResource
                                 WHERE DownloadSpeed IS NOT NULL GROUP BY Depth, DownloadSpeed ORDER BY Depth", 
                transaction: transaction).AsList();

            var chart = new ChartCategorySeriesData
            {
                Categories = new List<string>()
            };

            if (data.Count == 0)
            {
                return chart;
            }

            // This starts at 0, so if every row is at depth 0 one slot is still made.
            int maxDepthValue = 0;

            var seriesDepths = new Dictionary<Speed, List<int>>();

            foreach (var item in data)
            {
                if (item.Depth > maxDepthValue)
                {
                    maxDepthValue = item.Depth;
                }
            }

            // The sentinel means some rows have a null depth, so the lists need index 11, which
            // gets a blank label.
            if (maxDepthValue >= 5000000)
            {
                maxDepthValue = 11;
            }

            else if (maxDepthValue >= 10)
            {
                maxDepthValue = 10;
            }

            // maxDepthValue is inclusive here, one label per slot. If the deepest depth is 3, labels
            // 0 to 3 are made for the 4 slots.
            for (int i = 0; i <= maxDepthValue; i++)
            {
                chart.Categories.Add(  i < 10 ? i.ToString(System.Globalization.CultureInfo.InvariantCulture) : i == 10 ? "10+" : string.Empty);
            }

            // Each list has one slot per category label; when a null-depth row exists, that is 12
            // slots, indices 0 to 11.
            seriesDepths = new Dictionary<Speed, List<int>>
            {
                { Speed.Fast, CreateList(maxDepthValue + 1) },
                { Speed.Medium, CreateList(maxDepthValue + 1) },
                { Speed.Slow, CreateList(maxDepthValue + 1)},
                { Speed.VerySlow, CreateList(maxDepthValue + 1) }
            };

            foreach (var item in data)
            {
                var depth = item.Depth;
                // Only the four speeds have keys, so a row with any other Speed value throws
                // KeyNotFoundException.
                var list = seriesDepths[item.DownloadSpeed];
                if (depth >= 5000000)
                {
                    list[11] += item.Urls;
                }
                else if (depth >= 10)
                {
                    list[10] += item.Urls;
                }
                else
                {
                    // Example: a row at depth 3 counting 7 URLs adds 7 to index 3 of its speed's
                    // list.
                    list[item.Depth] += item.Urls;
                }
            }

            // Each speed key becomes one series, named by SpeedToString.DownloadString, with its
            // list converted by CreateChartyAxisSeriesDataList.
            foreach (var key in seriesDepths.Keys)
            {
                var series = new ChartSeries
                {
                    Name = SpeedToString.DownloadString(key),
                    Data = ChartSeries.CreateChartyAxisSeriesDataList(seriesDepths[key])
                };

                chart.Series.Add(series);
            }

            return chart;
        }

        /// <summary>
        /// Returns a list of depth zeros; the argument is a slot count, so Execute passes
        /// maxDepthValue + 1.
        /// </summary>
        private static List<int> CreateList(int depth)
        {
            var list = new List<int>();
            for (int i = 0; i < depth; i++)
            {
                list.Add(0);
            }

            return list;
        }

        /// <summary>
        /// Dapper binds this by column name: the SQL aliases Depth and Urls, and DownloadSpeed is
        /// read into the Speed enum.
        /// </summary>
        private class DownloadSpeedAggregate
        {
            public int Depth { get; set; }
            public int Urls { get; set; }
            public Speed DownloadSpeed { get; set; }
        }
    }
}
