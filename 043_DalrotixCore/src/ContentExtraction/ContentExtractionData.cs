/*
 * Carries one extraction result, a value or an error, for a URL hash and key hash; UrlHash
 * serializes through LongToStringConverter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.ContentExtraction;

public sealed class ContentExtractionData
{
    public int KeyHash { get; set; }
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
    public object? Value { get; set; }
    public string? Error { get; set; }
}
