using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Refers to a segment either by SegmentId or through an inline DynamicSegment.
/// </summary>
public sealed class Segment
{
    /// <summary>
    /// Gets or Sets DynamicSegment
    /// </summary>
    [JsonPropertyName("dynamicSegment")]
    public DynamicSegment DynamicSegment { get; set; }

    /// <summary>
    /// Gets or Sets SegmentId
    /// </summary>
    [JsonPropertyName("segmentId")]
    public string SegmentId { get; set; }
}
