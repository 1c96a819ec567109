/*
 * Settings for a Google Analytics connection, with both profile-based fields and GA4 account,
 * property and data stream fields. The constructor seeds an empty Metrics array, an organic
 * built-in segment, GA4Device "All" and SamplingLevel "DEFAULT". Initializers set Days to 30 and
 * Device to lowercase "all". IsEnabledAndValid is the only logic, and it decides whether the
 * settings can be used.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics
{
    public class GoogleAnalyticsSettings
    {
        [JsonConverter(typeof(IntConverter))]
        public int GoogleAccountId { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool IsVersion4 { get; set; }

        public string GA4Account { get; set; }

        public string GA4Property { get; set; }

        public string GA4DimensionFilterName { get; set; }

        public string GA4DimensionFilterValue { get; set; }

        public string GA4DataStreamId { get; set; }

        public string GA4Device { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int AccountId { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int ProfileId { get; set; }

        public string WebPropertyId { get; set; }

        public string Name { get; set; }

        public GoogleAnalyticsMetric[] Metrics { get; set; }

        public string SamplingLevel { get; set; }

        public GoogleAnalyticsSegment Segment { get; set; }

        [JsonConverter(typeof(IntConverter))]
        public int Days { get; set; } = 30;

        [JsonConverter(typeof(IntConverter))]
        public int UrlLimit { get; set; }

        /// <summary>
        /// No initializer, so both dates start at DateTime.MinValue until set.
        /// </summary>
        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        public string Currency { get; set; }

        public string DefaultPage { get; set; }

        public string WebSiteUrl { get; set; }

        public string Timezone { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool EcommerceTracking { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool RemoveDefaultPage { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool ExcludeQuerystringParameters { get; set; }

        public string Device { get; set; } = "all";

        public GoogleAnalyticsSettings()
        {
            Metrics = [];
            Segment = new GoogleAnalyticsSegment { Name = "organic", Type = "BUILT_IN", SegmentId = "ga:medium==organic" };
            GA4Device = "All";
            SamplingLevel = "DEFAULT";
        }

        public bool IsEnabledAndValid()
        {
            // Requires a positive GoogleAccountId plus either a positive ProfileId or a non-empty
            // GA4DataStreamId; IsVersion4 is not consulted. With account 5, profile 0 and stream
            // "s1" it returns true; with account 0 it returns false whatever else is set.
            return GoogleAccountId > 0 && (ProfileId > 0 || !string.IsNullOrEmpty(GA4DataStreamId));
        }
    }
}
