/*
 * Where an hreflang annotation was declared: on the page, in an HTTP header, or in an XML sitemap.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.International
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HreflangType>))]
    public enum HreflangType
    {
        OnPage,
        HTTPHeader,
        XMLSitemap
    }
}
