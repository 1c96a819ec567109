/*
 * Counts internal URLs that have at least one followed internal inlink, grouped by crawl depth and
 * by whether the content type is HTML or anything else, and turns the counts into chart data.
 * Template and segment filters are added to the SQL only when they are non-zero. The rows are
 * scanned once for the highest depth, which sets the size of the category axis. They are then
 * summed into two equal-length series, "HTML" and "Download", with one slot per category.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class InternalLinksByUrlTypeAggregateQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
    {
        /// <summary>
        /// A value of zero means no template filter, and the parameterless constructor leaves both
        /// filters at zero.
        /// </summary>
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public InternalLinksByUrlTypeAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public InternalLinksByUrlTypeAggregateQuery()
        {

        }

        public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = @"SELECT CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth,
                        COUNT(0) as Urls,
                        CASE WHEN ContentType = 1 THEN 'HTML' ELSE 'Download' END as UrlType
                        FROM UrlResource
                        WHERE InternalFollowedInlinkUrlCount > 0 AND Depth IS NOT NULL
                        ";
            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }

            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // For segment 3 the pattern is %,3%, wrapped in commas as %,3,%, which matches
                // text containing ,3, but not ,13, or ,31,.
                segmentIdFilter = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }

            // Grouping uses the raw Depth, so depths 12 and 15 come back as separate rows that are
            // both reported as 10; the loop below adds them into the same slot.
            query += " GROUP BY ContentType, Depth ORDER BY Depth";

            var rows = connection.Query<LinkUrlTypeAggregateItem>(
                query,
                new
                {
                    TemplateNumber = _templateNumber,
                    SegmentId = segmentIdFilter
                }, transaction: transaction).AsList();

            var data = new ChartCategorySeriesData
            {
                Categories = new List<string>(),
            };

            // With no rows, the result has an empty category list and no series.
            if (rows.Count == 0)
            {
                return data;
            }

            var maxDepth = 0;
            foreach (var item in rows)
            {
                if (item.Depth > maxDepth)
                {
                    maxDepth = item.Depth;
                }
            }

            // This clamp keeps the category count equal to the series length: a maximum of 7 gives
            // 8 categories (0 to 7), and any depth of 10 or more gives 11 categories ending in
            // "10+".
            if (maxDepth >= 5000000)
            {
                // This should never happen anymore since we're limiting the depth to 10
                maxDepth = 11;
            }
            else if (maxDepth >= 10)
            {
                maxDepth = 10;
            }

            // Create categories
            for (var i = 0; i <= maxDepth; i++)
            {
                // Index 11 exists only for the 5000000 depth value and gets an empty label.
                data.Categories.Add(i < 10 ? i.ToString(CultureInfo.InvariantCulture) : i == 10 ? "10+" : string.Empty);
            }

            // Both series are created with maxDepth + 1 zeros even when one type has no rows, so
            // each stays aligned with the categories.
            var serieses = new Dictionary<string, List<int>>(StringComparer.Ordinal)
            {
                { "HTML", CreateList(maxDepth + 1) },
                { "Download", CreateList(maxDepth + 1) },
            };

            foreach (var item in rows)
            {
                var depth = item.Depth;
                // UrlType is always one of the two strings produced by the SQL CASE, so this
                // lookup finds a key.
                var list = serieses[item.UrlType];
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

            foreach (var name in serieses.Keys)
            {
                var chartSeries = new ChartSeries();
                    chartSeries.Name = name;
                // The per-depth counts become the y-axis points, one per category.
                chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(serieses[name]);
                data.Series.Add(chartSeries);
            }

            return data;
        }

        /// <summary>
        /// Returns a list of zeros whose length is the argument, which here is maxDepth + 1.
        /// </summary>
        private static List<int> CreateList(int depth)
        {
            var list = new List<int>();
            for (var i = 0; i < depth; i++)
            {
                list.Add(0);
            }

            return list;
        }
    }
}
