/*
 * Serialized model for a group of segment filter clauses that travel together under the
 * "segmentFilterClauses" JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

public sealed class OrFiltersForSegment
{
    /// <summary>
    /// Gets or Sets SegmentFilterClauses
    /// </summary>
    [JsonPropertyName("segmentFilterClauses")]
    public IList<SegmentFilterClause> SegmentFilterClauses { get; set; }
}
