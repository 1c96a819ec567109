/*
 * Plain contracts for Google Analytics account data: a profile with its account and property ids,
 * goals, segments, and metrics gathered into titled groups. GoogleAnalyticsMetricsGroup owns its
 * Items list, while each GoogleAnalyticsMetric also repeats its group as a string. None of these
 * types does anything beyond setting default values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics
{
    public class GoogleAnalyticsMetricsGroup
    {
        public string Title { get; set; }

        public List<GoogleAnalyticsMetric> Items { get; set; }

        /// <summary>
        /// Items starts empty so callers can add metrics straight away without a null check.
        /// </summary>
        public GoogleAnalyticsMetricsGroup()
        {
            Items = new List<GoogleAnalyticsMetric>();
        }
    }

    public class GoogleAnalyticsMetric
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string Group { get; set; }
    }

    public class GoogleAnalyticsGoal
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class GoogleAnalyticsSegment
    {
        public string SegmentId { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }
    }

    public class GoogleAnalyticsProfile
    {
        public int Id { get; set; }

        public int AccountId { get; set; }

        public int InternalWebPropertyId { get; set; }

        public string WebPropertyId { get; set; }

        public string Name { get; set; }

        public string Currency { get; set; }

        public string DefaultPage { get; set; }

        public string WebSiteUrl { get; set; }

        public string Timezone { get; set; }

        /// <summary>
        /// EcommerceTracking is read and written through the shared BooleanConverter rather than
        /// the serializer's built-in boolean handling.
        /// </summary>
        [JsonConverter(typeof(BooleanConverter))]
        public bool EcommerceTracking { get; set; }
    }
}
