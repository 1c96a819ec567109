/*
 * Speed buckets from Fast to VerySlow, serialized as JSON strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<Speed>))]
public enum Speed
{
    Fast,
    Medium,
    Slow,
    VerySlow
}
