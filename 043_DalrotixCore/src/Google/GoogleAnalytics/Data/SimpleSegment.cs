/*
 * Serialized model for a segment whose filter groups are carried under the "orFiltersForSegment"
 * JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

public sealed class SimpleSegment
{
    /// <summary>
    /// Gets or Sets OrFiltersForSegment
    /// </summary>
    [JsonPropertyName("orFiltersForSegment")]
    public IList<OrFiltersForSegment> OrFiltersForSegment { get; set; }
}
