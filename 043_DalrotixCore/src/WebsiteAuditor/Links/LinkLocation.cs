/*
 * Page region a link sits in, from main content to header, footer, navigation and other sections,
 * with Content as the default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<LinkLocation>))] 
    public enum LinkLocation
    {
        Content,
        Header,
        Footer,
        Navigation,
        Aside,
        Breadcrumb,
        Comments,
        Related
    }
}
