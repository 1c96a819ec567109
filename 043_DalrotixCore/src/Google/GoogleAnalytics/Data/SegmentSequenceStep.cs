using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One step of a sequence segment; MatchType says how this step relates to the next one.
/// </summary>
public sealed class SegmentSequenceStep
{
    /// <summary>
    /// Gets or Sets MatchType
    /// </summary>
    [JsonPropertyName("matchType")]
    public string MatchType { get; set; }

    /// <summary>
    /// Gets or Sets OrFiltersForSegment
    /// </summary>
    [JsonPropertyName("orFiltersForSegment")]
    public IList<OrFiltersForSegment> OrFiltersForSegment { get; set; }
}
