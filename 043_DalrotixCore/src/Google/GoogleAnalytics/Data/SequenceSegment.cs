using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Ordered sequence of steps; step order in the list is the order that gets matched.
/// </summary>
public sealed class SequenceSegment
{
    /// <summary>
    /// Gets or Sets FirstStepShouldMatchFirstHit
    /// </summary>
    [JsonPropertyName("firstStepShouldMatchFirstHit")]
    public bool? FirstStepShouldMatchFirstHit { get; set; }

    /// <summary>
    /// Gets or Sets SegmentSequenceSteps
    /// </summary>
    [JsonPropertyName("segmentSequenceSteps")]
    public IList<SegmentSequenceStep> SegmentSequenceSteps { get; set; }
}
