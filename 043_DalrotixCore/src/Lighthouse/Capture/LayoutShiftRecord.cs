/*
 * Maps one layout-shift entry from JSON, with its value and timing, counts of unsized images and
 * injected iframes, and its attributed sources.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LayoutShiftRecord
{
    [JsonPropertyName("value")]
    public double Value { get; set; }

    [JsonPropertyName("startTime")]
    public double StartTime { get; set; }

    /// <summary>
    /// Binds the singular key unsizedImageAbove, because the attribute, not the plural property
    /// name, decides the JSON key.
    /// </summary>
    [JsonPropertyName("unsizedImageAbove")]
    public int UnsizedImagesAbove { get; set; }

    [JsonPropertyName("iframeInjected")]
    public int IframesInjected { get; set; }

    [JsonPropertyName("sources")]
    public List<LayoutShiftSourceRecord> Sources { get; set; } = new List<LayoutShiftSourceRecord>();
}
