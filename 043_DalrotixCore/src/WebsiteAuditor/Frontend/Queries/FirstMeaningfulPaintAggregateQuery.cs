/*
 * Counts URL resources by crawl depth and first meaningful paint speed, then shapes the counts
 * into a category chart. Execute runs one grouped SQL query, which Dapper maps into the private
 * aggregate rows. It derives the category labels from the deepest bucket present and uses
 * CreateList to give each speed a zero-filled list with one slot per label. It then adds each
 * row's count into its slot and turns each list into a named chart series.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Queries
{
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class FirstMeaningfulPaintAggregateQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
    {
        public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The CASE folds depths into buckets: a missing depth becomes the 5000000 marker and
            // any depth of 10 or more becomes 10. Rows without a speed are excluded.
            const string query = @"SELECT CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, FirstMeaningfulPaintSpeed, COUNT(0) as Urls
                                 FROM UrlResource
                                 WHERE FirstMeaningfulPaintSpeed IS NOT NULL GROUP BY Depth, FirstMeaningfulPaintSpeed ORDER BY Depth";

            var firstMeaningfulPaintList = connection.Query<FirstMeaningfulPaintAggregate>(query, transaction: transaction).AsList();

            var series = new ChartCategorySeriesData
            {
                Categories = new List<string>()
            };

            // With no rows, the result has no category labels and no series are added.
            if (firstMeaningfulPaintList.Count == 0)
            {
                return series;
            }

            // Example: rows only at depths 0 and 3 give maxDepth 3, so labels "0" to "3" and four
            // slots per speed. Any row with a missing depth lifts maxDepth to 11.
            var maxDepth = 0;

            foreach (var firstMeaningfulPaint in firstMeaningfulPaintList)
            {
                if (firstMeaningfulPaint.Depth > maxDepth)
                {
                    maxDepth = firstMeaningfulPaint.Depth;
                }
            }

            // Depth = 0 => Homepage
            // Depth = 10 => Max depth 10
            // Depth = 5,000,000 => {blank}
            if (maxDepth >= 5000000)
                maxDepth = 11;
            else if (maxDepth >= 10)
                maxDepth = 10;

            // `maxDepth` here is the index of the last category label added: "0" to "9", then "10+" at
            // index 10 and a blank label at index 11.
            for (var i = 0; i <= maxDepth; i++)
            {
                series.Categories.Add(i < 10 ? i.ToString(CultureInfo.InvariantCulture) : i == 10 ? "10+" : string.Empty);
            }

            // Each list has maxDepth+1 zeroed slots, matching the label count, so a slot index
            // equals its label index.
            var fmpsDict = new Dictionary<Speed, List<int>>
            {
                {Speed.Fast, CreateList(maxDepth+1)},
                {Speed.Medium, CreateList(maxDepth+1)},
                {Speed.Slow, CreateList(maxDepth+1)},
                {Speed.VerySlow, CreateList(maxDepth+1)}
            };

            foreach (var fmp in firstMeaningfulPaintList)
            {
                var depth = fmp.Depth;
                // A speed outside these four keys throws KeyNotFoundException.
                var speedList = fmpsDict[fmp.FirstMeaningfulPaintSpeed];

                // Counts are added rather than assigned, so several rows that map to one bucket
                // are summed. The index mapping mirrors the label rule above.
                if (depth >= 5000000)
                    speedList[11] += fmp.Urls;
                else if (depth >= 10)
                    speedList[10] += fmp.Urls;
                else
                    speedList[fmp.Depth] += fmp.Urls;
            }


            foreach (var speedType in fmpsDict.Keys)
            {
                var chartSeries = new ChartSeries()
                {
                    Name = SpeedToString.FirstMeaningfulPaintString(speedType),
                    Data = ChartSeries.CreateChartyAxisSeriesDataList(fmpsDict[speedType])
                };

                series.Series.Add(chartSeries);
            }

            return series;
        }

        private static List<int> CreateList(int depth)
        {
            var list = new List<int>();

            for (var i = 0; i < depth; i++)
            {
                list.Add(0);
            }

            return list;
        }

        /// <summary>
        /// Dapper fills these properties by matching the query's column names Depth,
        /// FirstMeaningfulPaintSpeed and Urls.
        /// </summary>
        private class FirstMeaningfulPaintAggregate
        {
            public int Depth { get; set; }
            public int Urls { get; set; }
            public Speed FirstMeaningfulPaintSpeed { get; set; }
        }
    }
}
