/*
 * Counts URLs for each crawl-depth bucket and time-to-first-byte speed class, and returns them as
 * chart categories with one series per speed. The query maps null depths to 5000000 and depths of
 * 10 or more to 10. Execute sizes the labels and four zero-filled lists from the largest bucket,
 * adds each row's count into its slot, and names each series with
 * SpeedToString.TimeToFirstByteString. An empty result returns the chart with no categories.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class TimeToFirstByteAggregateByDepthQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
    {
        public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Rows without a TimeToFirstByteSpeed are filtered out, so unmeasured URLs count
            // toward no depth.
            var data = connection.Query<TimeToFirstByteAggregate>(
                @"SELECT CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, TimeToFirstByteSpeed, COUNT(0) as Urls
                                 FROM UrlResource
                                 WHERE TimeToFirstByteSpeed IS NOT NULL GROUP BY Depth, TimeToFirstByteSpeed ORDER BY Depth", 
                transaction: transaction).AsList();

            var chart = new ChartCategorySeriesData
            {
                Categories = new List<string>()
            };

            if (data.Count == 0)
            {
                return chart;
            }

            // This stays 0 only if every row is at depth 0, which gives a single "0" category.
            int maxDepthValue = 0;

            var seriesDepths = new Dictionary<Speed, List<int>>();

            foreach (var item in data)
            {
                if (item.Depth > maxDepthValue)
                {
                    maxDepthValue = item.Depth;
                }
            }

            // The sentinel forces 12 slots, and index 11 gets a blank category name.
            if (maxDepthValue >= 5000000)
            {
                maxDepthValue = 11;
            }

            else if (maxDepthValue >= 10)
            {
                maxDepthValue = 10;
            }

            // The bound is inclusive. Example: a largest depth of 10 gives labels "0" to "9" plus
            // "10+", 11 in all.
            for (int i = 0; i <= maxDepthValue; i++)
            {
                chart.Categories.Add(  i < 10 ? i.ToString(System.Globalization.CultureInfo.InvariantCulture) : i == 10 ? "10+" : string.Empty);
            }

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
                // Only the four speeds have keys, so any other Speed value throws
                // KeyNotFoundException.
                var list = seriesDepths[item.TimeToFirstByteSpeed];
                // Example: a null-depth row counting 4 URLs adds 4 at index 11, the slot whose
                // label is blank.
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
                    list[item.Depth] += item.Urls;
                }
            }

            // Every speed gets a series even when all its slots stay zero.
            foreach (var key in seriesDepths.Keys)
            {
                var series = new ChartSeries
                {
                    Name = SpeedToString.TimeToFirstByteString(key),
                    Data = ChartSeries.CreateChartyAxisSeriesDataList(seriesDepths[key])
                };

                chart.Series.Add(series);
            }

            return chart;
        }

        /// <summary>
        /// Returns depth zeros; depth is a count of slots, not a crawl depth.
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
        /// SQL column names bind to these properties, and TimeToFirstByteSpeed is read into the
        /// Speed enum.
        /// </summary>
        private class TimeToFirstByteAggregate
        {
            public int Depth { get; set; }
            public int Urls { get; set; }
            public Speed TimeToFirstByteSpeed { get; set; }
        }
    }
}
