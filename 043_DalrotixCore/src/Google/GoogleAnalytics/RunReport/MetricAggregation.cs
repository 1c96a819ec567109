/*
 * Five aggregation kinds, METRIC_AGGREGATION_UNSPECIFIED at 0 (the default) through COUNT at 4,
 * using the custom converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

[JsonConverter(typeof(JsonStringEnumMemberConverter<MetricAggregation>))]
public enum MetricAggregation : int
{
    METRIC_AGGREGATION_UNSPECIFIED,
    TOTAL,
    MINIMUM,
    MAXIMUM,
    COUNT
}
