using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One segment filter, either sequence-based or simple, with Not inverting the match when set.
/// </summary>
public sealed class SegmentFilter
{
    /// <summary>
    /// Gets or Sets Not
    /// </summary>
    [JsonPropertyName("not")]
    public bool? Not { get; set; }

    /// <summary>
    /// Gets or Sets SequenceSegment
    /// </summary>
    [JsonPropertyName("sequenceSegment")]
    public SequenceSegment SequenceSegment { get; set; }

    /// <summary>
    /// Gets or Sets SimpleSegment
    /// </summary>
    [JsonPropertyName("simpleSegment")]
    public SimpleSegment SimpleSegment { get; set; }
}
