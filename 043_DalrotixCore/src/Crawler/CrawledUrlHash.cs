/*
 * Wraps one URL hash, written to JSON as a string rather than a number.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

public sealed class CrawledUrlHash
{
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
}
