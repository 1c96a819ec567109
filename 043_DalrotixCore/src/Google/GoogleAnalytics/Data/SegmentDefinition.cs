/*
 * Serialized model that holds a segment's filter list, written and read under the "segmentFilters"
 * JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

public sealed class SegmentDefinition
{
    /// <summary>
    /// Gets or Sets SegmentFilters
    /// </summary>
    [JsonPropertyName("segmentFilters")]
    public IList<SegmentFilter> SegmentFilters { get; set; }
}
