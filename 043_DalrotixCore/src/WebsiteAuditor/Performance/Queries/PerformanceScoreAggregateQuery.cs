/*
 * Counts HTML URLs that have a performance score in three bands and turns the counts into
 * whole-number percentages. The SQL labels each row Good (score 90 or more), Needs Improvement (50
 * or more) or Poor, and groups by that label. It can optionally be narrowed to one template and
 * one segment. Execute sums the group counts to get the total and looks up each label by exact
 * ordinal match. A band with no rows keeps zero in both of its fields.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class PerformanceScoreAggregateQuery : ISavedDatabaseQuery<PerformanceScoreAggregateQuery.PerformanceScoreData>
    {
        public class PerformanceScoreData
        {
            public int GoodUrls { get; set; }
            public int GoodPercentage { get; set; }
            public int NeedsImprovementUrls { get; set; }
            public int NeedsImprovementPercentage { get; set; }
            public int PoorUrls { get; set; }
            public int PoorPercentage { get; set; }
        }

        public class PerformanceScoreItem
        {
            public string Name { get; set; }
            public int Urls { get; set; }
        }

        /// <summary>
        /// Zero in either field means no filter; the parameterless constructor leaves both at zero.
        /// </summary>
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public PerformanceScoreAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public PerformanceScoreAggregateQuery()
        {
        }

        public PerformanceScoreData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string sql =
                @"SELECT
                        CASE WHEN PerformanceScore >= 90 THEN 'Good' WHEN PerformanceScore >= 50 THEN 'Needs Improvement' ELSE 'Poor' END as Name, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = 0 AND PerformanceScore IS NOT NULL ";

            if (_templateNumber != 0)
            {
                sql += @" AND TemplateNumber = @TemplateNumber ";
            }

            var segmentIdString = string.Empty;

            if (_segmentId != 0)
            {
                // The pattern matches Segments values that contain the id between commas. For
                // example, id 5 becomes %,5,% and matches ,3,5,8, but not ,15,.
                segmentIdString = $"%,{_segmentId},%";
                sql += @" AND Segments LIKE @SegmentId ";
            }

            sql += @" GROUP BY Name";

            // Both parameters are always sent; when a filter is off, its clause is absent and the
            // value goes unused.
            var data = connection.Query<PerformanceScoreItem>(sql, new
            {
                TemplateNumber = _templateNumber,
                SegmentId = segmentIdString
            }, transaction).AsList();

            // Each returned group counts at least one URL, so total is zero only when data is
            // empty, and then no division below runs.
            var total = data.Sum(s => s.Urls);
            var result = new PerformanceScoreData();

            var good = data.FirstOrDefault(s => string.Equals(s.Name, "Good", StringComparison.Ordinal));

            if (good != null)
            {
                result.GoodUrls = good.Urls;
                // Math.Round on decimal rounds halves to even, so 1 of 8 URLs (12.5) gives 12 and
                // 3 of 7 gives 43. The three percentages need not add up to 100.
                result.GoodPercentage = (int)Math.Round((good.Urls / (decimal)total) * 100);
            }

            var poor = data.FirstOrDefault(s => string.Equals(s.Name, "Poor", StringComparison.Ordinal));

            if (poor != null)
            {
                result.PoorUrls = poor.Urls;
                result.PoorPercentage = (int)Math.Round((poor.Urls / (decimal)total) * 100);
            }

            var needsImprovement = data.FirstOrDefault(s => string.Equals(s.Name, "Needs Improvement", StringComparison.Ordinal));

            if (needsImprovement != null)
            {
                result.NeedsImprovementUrls = needsImprovement.Urls;
                result.NeedsImprovementPercentage = (int)Math.Round((needsImprovement.Urls / (decimal)total) * 100);
            }

            return result;
        }
    }
}
