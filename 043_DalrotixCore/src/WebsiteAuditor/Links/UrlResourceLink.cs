/*
 * Holds the target, parent and anchor-text hashes of a link, each serialized through
 * LongToStringConverter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class UrlResourceLink
{
    [JsonConverter(typeof(LongToStringConverter))]
    public long HrefHash { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long ParentUrlHash { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long HtmlNodeUrlTextHash { get; set; }
}
