/*
 * Change states of a URL resource, serialized as JSON strings; Same is the default.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlResourceChange>))]
public enum UrlResourceChange
{
    Same,
    Added,
    Changed,
    Removed
}
