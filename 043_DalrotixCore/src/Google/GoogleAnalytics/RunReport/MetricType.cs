/*
 * Thirteen metric unit types, METRIC_TYPE_UNSPECIFIED at 0 through TYPE_KILOMETERS at 12; for
 * example TYPE_SECONDS is 3 and TYPE_CURRENCY is 8.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

[JsonConverter(typeof(JsonStringEnumMemberConverter<MetricType>))]
public enum MetricType : int
{
    METRIC_TYPE_UNSPECIFIED,
    TYPE_INTEGER,
    TYPE_FLOAT,
    TYPE_SECONDS,
    TYPE_MILLISECONDS,
    TYPE_MINUTES,
    TYPE_HOURS,
    TYPE_STANDARD,
    TYPE_CURRENCY,
    TYPE_FEET,
    TYPE_MILES,
    TYPE_METERS,
    TYPE_KILOMETERS
}
