/*
 * The body of a GA4 report request: dimensions, metrics, date ranges, filters, paging, ordering
 * and currency, serialized through System.Text.Json attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport
{
    public class GA4RunReportRequest
    {
        /// <summary>
        /// Both flags use the custom BooleanConverter instead of the default boolean handling.
        /// </summary>
        [JsonConverter(typeof(BooleanConverter))]
        public bool ReturnPropertyQuota { get; set; }
        
        [JsonConverter(typeof(BooleanConverter))]
        public bool KeepEmptyRows { get; set; }
        public List<GA4Dimension> Dimensions { get; set; }
        public List<GA4Metric> Metrics { get; set; }
        public List<GA4DateRange> DateRanges { get; set; }
        public GA4FilterExpression DimensionFilter { get; set; }
        public GA4FilterExpression MetricFilter { get; set; }
        /// <summary>
        /// Offset and Limit are held as strings, so callers must format the numeric page position
        /// and size themselves.
        /// </summary>
        public string Offset { get; set; }
        public string Limit { get; set; }
        public List<MetricAggregation> MetricAggregations { get; set; }
        public List<GA4OrderBy> OrderBys { get; set; }
        public string CurrencyCode { get; set; }
    }
}
