/*
 * URL categories, internal or external, including resources, hreflang and AMP, serialized as JSON
 * strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlType>))]
public enum UrlType
{
    Internal,
    ExternalHreflang,
    External,
    InternalResource,
    ExternalResource,
    ExternalAmp
}
