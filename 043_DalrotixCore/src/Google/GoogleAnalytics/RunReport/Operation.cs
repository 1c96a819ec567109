/*
 * Six comparison operations, OPERATION_UNSPECIFIED at 0 up to GREATER_THAN_OR_EQUAL at 5, using
 * the custom converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

[JsonConverter(typeof(JsonStringEnumMemberConverter<Operation>))]
public enum Operation : int
{
    OPERATION_UNSPECIFIED,
    EQUAL,
    LESS_THAN,
    LESS_THAN_OR_EQUAL,
    GREATER_THAN,
    GREATER_THAN_OR_EQUAL
}
