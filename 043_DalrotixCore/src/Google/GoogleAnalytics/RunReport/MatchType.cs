/*
 * Seven match kinds, MATCH_TYPE_UNSPECIFIED at 0 through PARTIAL_REGEXP at 6, tied to the custom
 * converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

[JsonConverter(typeof(JsonStringEnumMemberConverter<MatchType>))]
public enum MatchType : int
{
    MATCH_TYPE_UNSPECIFIED,
    EXACT,
    BEGINS_WITH,
    ENDS_WITH,
    CONTAINS,
    FULL_REGEXP,
    PARTIAL_REGEXP
}
