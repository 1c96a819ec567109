/*
 * Categories for how a URL relates to a page, such as redirect, canonical or resource, with
 * Redirect as the zero default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Uris
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<UriType>))]
    public enum UriType
    {
        Redirect, 
        Alternate, 
        Hreflang, 
        Canonical, 
        Resource, 
        Amp,
        Link,
        ParsedUrl
    }
}
