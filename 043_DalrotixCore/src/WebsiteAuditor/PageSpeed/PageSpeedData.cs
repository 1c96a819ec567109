/*
 * Holds page speed data as text, keyed by a URL hash that JSON serialization handles through
 * LongToStringConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.PageSpeed;

public class PageSpeedData
{
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public string Data { get; set; }
}
