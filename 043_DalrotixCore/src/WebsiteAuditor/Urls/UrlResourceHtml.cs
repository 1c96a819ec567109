/*
 * Holds stored HTML for a URL resource with its own id, the resource id and the URL hash; the hash
 * is serialized through LongToStringConverter.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls;

using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

public sealed class UrlResourceHtml
{
    public long Id { get; set; }
    public long UrlResourceId { get; set; }
    
    [JsonConverter(typeof(LongToStringConverter))]    
    public long UrlHash { get; set; }
    public string Html { get; set; }
}
