/*
 * Authorization scopes and credential kinds for Google access. Unknown is 2, not 0, so an unset
 * GoogleAuthorizationType holds AnalyticsAndSearchConsole; Desktop (0) is the credentials default.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google;

[JsonConverter(typeof(JsonStringEnumMemberConverter<GoogleAuthorizationType>))]
public enum GoogleAuthorizationType : int
{
    AnalyticsAndSearchConsole,
    Sheets,
    Unknown,
    Analytics,
    SearchConsole
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<GoogleCredentialsType>))]
public enum GoogleCredentialsType : int
{
    Desktop,
    Cloud,
    CloudDesktop
}
