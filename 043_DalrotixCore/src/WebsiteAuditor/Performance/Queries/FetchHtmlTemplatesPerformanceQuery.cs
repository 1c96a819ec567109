/*
 * Builds a per-template performance table from averaged audit metrics of UrlType 0 URLs that have
 * both a template number and a performance score. Execute first reads the serialized settings of
 * one WebsiteAuditCrawl row to learn whether the crawl was mobile. It then lets the database group
 * and average the metrics, and classifies every averaged row with the public MetricStatus methods.
 * Each private helper stores a status text from PerformanceMetricStrings and a cell colour from
 * GetTableCellColor on the row. FCP, TTI, TBT and LCP use device-specific thresholds, while TTFB,
 * CLS and the performance score use one set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class FetchHtmlTemplatesPerformanceQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplatesPerformanceQuery.PerformanceData>>
    {
        /// <summary>
        /// One row per template: the numeric fields come from the SQL aliases, and the Status and
        /// Colour pairs are set by the helpers in Execute.
        /// </summary>
        public class PerformanceData
        {
            public int TemplateNumber { get; set; }
            public string TemplateName { get; set; }

            public int Urls { get; set; }

            public int PerformanceScore { get; set; }
            public string PerformanceScoreStatus { get; set; }
            public string PerformanceScoreColour { get; set; }

            public int Ttfb { get; set; }
            public string TtfbStatus { get; set; }
            public string TtfbColour { get; set; }

            public double Tbt { get; set; }
            public string TbtStatus { get; set; }
            public string TbtColour { get; set; }

            public double Tti { get; set; }
            public string TtiStatus { get; set; }
            public string TtiColour { get; set; }

            public double Fcp { get; set; }
            public string FcpStatus { get; set; }
            public string FcpColour { get; set; }

            public double Cls { get; set; }
            public string ClsStatus { get; set; }
            public string ClsColour { get; set; }

            public double Lcp { get; set; }
            public string LcpStatus { get; set; }
            public string LcpColour { get; set; }
        }

        public IEnumerable<PerformanceData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Requires a WebsiteAuditCrawl row: with none, FirstOrDefault returns null and reading
            // SerializedSettings throws NullReferenceException. The query has LIMIT 1 and no ORDER
            // BY, so one row's settings are used.
            var crawlSettings = JsonHelper.Deserialize<WebsiteAuditCrawlSettings>(
                connection.Query<WebsiteAuditCrawl>("SELECT SerializedSettings FROM WebsiteAuditCrawl LIMIT 1",
                    new DynamicParameters(), transaction).FirstOrDefault().SerializedSettings.AsMemory());

            // Rows without a PerformanceScore are excluded, so Urls counts only scored URLs, and a
            // template with no scored URL produces no row at all.
            var sql =
                @"SELECT TemplateNumber,
                                COUNT(0) as Urls,
                                AVG(TimeToInteractive) as Tti,
                                AVG(CumulativeLayoutShift) as Cls,
                                AVG(FirstContentfulPaint) as Fcp,
                                AVG(LargestContentfulPaint) as Lcp,
                                AVG(TotalBlockingTime) as Tbt,
                                AVG(TimeToFirstByte) as Ttfb,
                                AVG(PerformanceScore) as PerformanceScore
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND TemplateNumber IS NOT NULL AND PerformanceScore IS NOT NULL
                                 GROUP BY TemplateNumber";

            // Dapper buffers results by default, so the rows changed in the loop below are the
            // same objects returned to the caller.
            var aggregated = connection.Query<PerformanceData>(sql, new DynamicParameters(), transaction);

            foreach (var item in aggregated)
            {
                // Each helper writes its own pair of fields, so the order of these calls does not
                // matter; IsMobile selects the threshold set for the four device-dependent
                // metrics.
                PerformanceScore(item);
                Cls(item);
                Ttfb(item);
                Fcp(item, crawlSettings.IsMobile);
                Tti(item, crawlSettings.IsMobile);
                Tbt(item, crawlSettings.IsMobile);
                Lcp(item, crawlSettings.IsMobile);
            }

            return aggregated;
        }

        /// <summary>
        /// Upper bounds are inclusive, so a mobile value of exactly 2500 is Good. Example: 2450 is
        /// Good on mobile but NeedsImprovement on desktop, where Good stops at 1200 and
        /// NeedsImprovement at 2400.
        /// </summary>
        public static MetricStatus LcpMetricStatus(double value, bool isMobile)
        {
            if (isMobile)
            {
                if (value <= 2500)
                {
                    return MetricStatus.Good;
                }

                if (value <= 4000)
                {
                    return MetricStatus.NeedsImprovement;
                }

                return MetricStatus.Poor;
            }

            if (value <= 1200)
            {
                return MetricStatus.Good;
            }

            if (value <= 2400)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// isMobile also goes to the string helper, so the text can vary by device as well as by
        /// status.
        /// </summary>
        private static void Lcp(PerformanceData item, bool isMobile)
        {
            var status = LcpMetricStatus(item.Lcp, isMobile);
            item.LcpStatus = PerformanceMetricStrings.LargestContentfulPaintString(status, isMobile);
            item.LcpColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// Desktop is stricter than mobile. Example: 300 is NeedsImprovement on both, while 400 is
        /// NeedsImprovement on mobile but Poor on desktop, past 350.
        /// </summary>
        public static MetricStatus TbtMetricStatus(double value, bool isMobile)
        {
            // Blocking time: 200 goed, 600 matig

            if (isMobile)
            {
                if (value <= 200)
                {
                    return MetricStatus.Good;
                }

                if (value <= 600)
                {
                    return MetricStatus.NeedsImprovement;
                }

                return MetricStatus.Poor;
            }

            if (value <= 150)
            {
                return MetricStatus.Good;
            }

            if (value <= 350)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// Average blocking time from the SQL, classified with the device-specific bounds above.
        /// </summary>
        private static void Tbt(PerformanceData item, bool isMobile)
        {
            var status = TbtMetricStatus(item.Tbt, isMobile);
            item.TbtStatus = PerformanceMetricStrings.TotalBlockingTimeString(status, isMobile);
            item.TbtColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// Example: an average of 5000 is NeedsImprovement on mobile (above 3785, within 7350) and
        /// Poor on desktop (above 4500).
        /// </summary>
        public static MetricStatus TtiMetricStatus(double value, bool isMobile)
        {
            // Time to interactive: 3785 goed, 7350 matig

            if (isMobile)
            {
                if (value <= 3785)
                {
                    return MetricStatus.Good;
                }

                if (value <= 7350)
                {
                    return MetricStatus.NeedsImprovement;
                }

                return MetricStatus.Poor;
            }

            if (value <= 2468)
            {
                return MetricStatus.Good;
            }

            if (value <= 4500)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// Stores the TTI text and colour derived from the same status, so the two always agree.
        /// </summary>
        private static void Tti(PerformanceData item, bool isMobile)
        {
            var status = TtiMetricStatus(item.Tti, isMobile);
            item.TtiStatus = PerformanceMetricStrings.TimeToInteractiveString(status, isMobile);
            item.TtiColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// There is no device switch: one threshold pair applies to both mobile and desktop crawls.
        /// </summary>
        public static MetricStatus TtfbMetricStatus(double value)
        {
            // Time to first byte: 200 goed, 600 matig

            if (value <= 200)
            {
                return MetricStatus.Good;
            }

            if (value <= 600)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// The int Ttfb average widens to double for the comparison.
        /// </summary>
        private static void Ttfb(PerformanceData item)
        {
            var status = TtfbMetricStatus(item.Ttfb);
            item.TtfbStatus = PerformanceMetricStrings.TimeToFirstByteString(status);
            item.TtfbColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// Example: 1200 is Good on mobile, where Good reaches 1800, and NeedsImprovement on
        /// desktop, where Good ends at 934 and NeedsImprovement at 1600.
        /// </summary>
        public static MetricStatus FcpMetricStatus(double value, bool isMobile)
        {
            // First Contentful Paint: 1800/934 goed, 3000/1600 matig

            if (isMobile)
            {
                if (value <= 1800)
                {
                    return MetricStatus.Good;
                }

                if (value <= 3000)
                {
                    return MetricStatus.NeedsImprovement;
                }

                return MetricStatus.Poor;
            }

            if (value <= 934)
            {
                return MetricStatus.Good;
            }

            if (value <= 1600)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// Text and colour both come from the single status computed here.
        /// </summary>
        private static void Fcp(PerformanceData item, bool isMobile)
        {
            var status = FcpMetricStatus(item.Fcp, isMobile);
            item.FcpStatus = PerformanceMetricStrings.FirstContentfulPaintString(status, isMobile);
            item.FcpColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// Bounds are inclusive: 0.1 is still Good, 0.15 is NeedsImprovement, and anything above
        /// 0.26 is Poor.
        /// </summary>
        public static MetricStatus ClsMetricStatus(double value)
        {
            // CLS: 0.1 > 0.26

            if (value <= 0.1)
            {
                return MetricStatus.Good;
            }

            if (value <= 0.26)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// CLS ignores the device, so no isMobile is passed.
        /// </summary>
        private static void Cls(PerformanceData item)
        {
            var status = ClsMetricStatus(item.Cls);
            item.ClsStatus = PerformanceMetricStrings.CumulativeLayoutShiftString(status);
            item.ClsColour = PerformanceMetricStrings.GetTableCellColor(status);
        }

        /// <summary>
        /// Unlike the timing metrics, higher is better, so the checks are lower bounds. Example: 90
        /// and up is Good, 89.5 is NeedsImprovement, and anything below 50 is Poor.
        /// </summary>
        public static MetricStatus PerformanceScoreMetricStatus(double value)
        {
            if (value >= 90)
            {
                return MetricStatus.Good;
            }

            if (value >= 50)
            {
                return MetricStatus.NeedsImprovement;
            }

            return MetricStatus.Poor;
        }

        /// <summary>
        /// The int PerformanceScore average is passed on as a double.
        /// </summary>
        private static void PerformanceScore(PerformanceData item)
        {
            var status = PerformanceScoreMetricStatus(item.PerformanceScore);
            item.PerformanceScoreStatus = PerformanceMetricStrings.PerformanceScoreString(status);
            item.PerformanceScoreColour = PerformanceMetricStrings.GetTableCellColor(status);
        }
    }
}
