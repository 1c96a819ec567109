/*
 * Three compare statuses, Found, New and Lost, converted for JSON through
 * JsonStringEnumMemberConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Compare;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlResourceCompareStatus>))]
public enum UrlResourceCompareStatus
{
    Found,
    New,
    Lost
}
