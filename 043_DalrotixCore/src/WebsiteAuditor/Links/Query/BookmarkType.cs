/*
 * Direction for a link query bookmark: the page itself, outgoing links or incoming links.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<BookmarkType>))]
    public enum BookmarkType
    {
        Self,
        Outgoing,
        Incoming
    }
}
