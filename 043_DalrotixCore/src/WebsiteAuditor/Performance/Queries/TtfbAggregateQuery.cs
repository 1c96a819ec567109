/*
 * Counts crawled URLs per performance band for chart display. Each class runs one fixed SQL
 * statement against UrlResource that puts every row with a non-null metric into status 0, 1 or 2
 * using two inclusive upper cut-offs, counts rows per status, and turns each returned row into a
 * ChartSeriesData with a label and color from PerformanceMetricStrings and the count as Y. Classes
 * with a Desktop suffix use lower cut-offs and pass false to label methods that take a flag, while
 * their counterparts pass true. All classes share this shape, so a change to the series format has
 * to be made in each one.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Reports.Charts;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    /// <summary>
    /// The only query here that also requires UrlType 0, CrawlStatus 1 and ContentType 1; the
    /// others count any row where their metric is set.
    /// </summary>
    class TtfbAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        /// <summary>
        /// The WHEN branches are tested in order with inclusive bounds: a TTFB of 200 is status 0,
        /// a value above 200 up to 600 is status 1, and 601 is status 2.
        /// </summary>
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {

            // TTFB bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN TimeToFirstByte <= 200 THEN 0
                                     WHEN TimeToFirstByte <= 600 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TimeToFirstByte IS NOT NULL
                                GROUP BY Status";

            //next query the band counts
            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            // With no matching rows the empty list is returned, so callers must cope with a chart
            // that has no entries.
            if (statuses.Count == 0)
            {
                return series;
            }

            // Dapper fills Status and Urls on MetricStatusItem from the SQL aliases, so the
            // aliases and property names must stay in step.
            foreach (var status in statuses)
            {
                // Series order is whatever order the database returns the groups in, since the SQL
                // has no ORDER BY.
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.TimeToFirstByteString(status.Status),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// Mobile TBT bands: 200 or less is status 0, above 200 up to 600 is status 1, above 600 is
    /// status 2.
    /// </summary>
    class TbtAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // TBT bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN TotalBlockingTime <= 200 THEN 0
                                     WHEN TotalBlockingTime <= 600 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TotalBlockingTime IS NOT NULL
                                GROUP BY Status";

            //next query the band counts
            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                // Only statuses that have rows appear: with rows (0, 12) and (2, 3) the result
                // holds two entries with Y 12 and Y 3, and nothing for status 1.
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.TotalBlockingTimeString(status.Status, true),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// CLS is compared as a fraction: 0.1 is status 0, 0.15 and 0.26 are status 1, 0.27 is status
    /// 2. There is no desktop variant, and its label method takes only the status.
    /// </summary>
    class ClsAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // CLS bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN CumulativeLayoutShift <= 0.1 THEN 0
                                     WHEN CumulativeLayoutShift <= 0.26 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE CumulativeLayoutShift IS NOT NULL
                                GROUP BY Status";

            //next query the band counts
            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.CumulativeLayoutShiftString(status.Status),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// Mobile TTI cut-offs are 3785 and 7350, while TtiAggregateDesktopQuery uses 2468 and 4500 on
    /// the same column; a TTI of 3000 is status 0 here but status 1 on desktop, and 4000 is status
    /// 1 in both.
    /// </summary>
    class TtiAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // TTI bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN TimeToInteractive <= 3785 THEN 0
                                     WHEN TimeToInteractive <= 7350 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TimeToInteractive IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.TimeToInteractiveString(status.Status, true),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// Mobile LCP cut-offs are 2500 and 4000; a value of 4000 is still status 1 because the bound
    /// is inclusive, and 4001 is status 2.
    /// </summary>
    class LcpAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // LCP bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN LargestContentfulPaint <= 2500 THEN 0
                                     WHEN LargestContentfulPaint <= 4000 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE LargestContentfulPaint IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.LargestContentfulPaintString(status.Status, true),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }


    /// <summary>
    /// Mobile FCP cut-offs are 1800 and 3000; the desktop variant uses 934 and 1600.
    /// </summary>
    class FcpAggregateQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {

            // FCP bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN FirstContentfulPaint <= 1800 THEN 0
                                     WHEN FirstContentfulPaint <= 3000 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE FirstContentfulPaint IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.FirstContentfulPaintString(status.Status, true),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }


    /// <summary>
    /// Same SQL as TtiAggregateQuery apart from the cut-offs, so both count the same rows and only
    /// the band each row falls in differs.
    /// </summary>
    class TtiAggregateDesktopQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // TTI bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN TimeToInteractive <= 2468 THEN 0
                                     WHEN TimeToInteractive <= 4500 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TimeToInteractive IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.TimeToInteractiveString(status.Status, false),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// Desktop TBT: 150 or less is status 0, above 150 up to 350 is status 1. A TBT of 180 is
    /// status 1 here but status 0 in TbtAggregateQuery.
    /// </summary>
    class TbtAggregateDesktopQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // TBT bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN TotalBlockingTime <= 150 THEN 0
                                     WHEN TotalBlockingTime <= 350 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE TotalBlockingTime IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.TotalBlockingTimeString(status.Status, false),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }

    /// <summary>
    /// Desktop LCP cut-offs are 1200 and 2400; an LCP of 2000 is status 1 here but status 0 in
    /// LcpAggregateQuery.
    /// </summary>
    class LcpAggregateDesktopQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // LCP bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN LargestContentfulPaint <= 1200 THEN 0
                                     WHEN LargestContentfulPaint <= 2400 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE LargestContentfulPaint IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.LargestContentfulPaintString(status.Status, false),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            return series;
        }
    }


    /// <summary>
    /// Desktop FCP: 934 or less is status 0, above 934 up to 1600 is status 1. An FCP of 1500 is
    /// status 1 here but status 0 in FcpAggregateQuery.
    /// </summary>
    class FcpAggregateDesktopQuery : ISavedDatabaseQuery<List<ChartSeriesData>>
    {
        public List<ChartSeriesData> Execute(IDbConnection connection, IDbTransaction transaction)
        {

            // FCP bands
            string sql = @"SELECT 
                                CASE 
                                     WHEN FirstContentfulPaint <= 934 THEN 0
                                     WHEN FirstContentfulPaint <= 1600 THEN 1 
                                     ELSE 2 
                                END as Status, COUNT(0) as Urls
                                FROM UrlResource
                                WHERE FirstContentfulPaint IS NOT NULL
                                GROUP BY Status";

            var statuses = connection.Query<MetricStatusItem>(sql, transaction: transaction).ToList();

            // Add to series data
            var series = new List<ChartSeriesData>();
            if (statuses.Count == 0)
            {
                return series;
            }

            // GetColor is given only the status, never the metric or whether the query is the
            // desktop one.
            foreach (var status in statuses)
            {
                series.Add(new ChartSeriesData
                {
                    Name = PerformanceMetricStrings.FirstContentfulPaintString(status.Status, false),
                    Y = status.Urls,
                    Color = PerformanceMetricStrings.GetColor(status.Status)
                });
            }

            // A new list is built on every call; nothing is kept between executions.
            return series;
        }
    }
}
