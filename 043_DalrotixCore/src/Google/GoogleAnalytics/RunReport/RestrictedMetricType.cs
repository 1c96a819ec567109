/*
 * Restricted metric kinds: unspecified at 0, COST_DATA at 1 and REVENUE_DATA at 2, using the
 * custom converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RestrictedMetricType>))]
public enum RestrictedMetricType : int
{
    RESTRICTED_METRIC_TYPE_UNSPECIFIED,
    COST_DATA,
    REVENUE_DATA
}
