using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Pivot definition inside a report request. MaxGroupCount and StartGroup are nullable, so leaving
/// them null keeps them out of the request only if the serializer is set to skip nulls; otherwise
/// they go out as null.
/// </summary>
public sealed class Pivot
{
    /// <summary>
    /// Gets or Sets DimensionFilterClauses
    /// </summary>
    [JsonPropertyName("dimensionFilterClauses")]
    public IList<DimensionFilterClause> DimensionFilterClauses { get; set; }

    /// <summary>
    /// Gets or Sets Dimensions
    /// </summary>
    [JsonPropertyName("dimensions")]
    public IList<Dimension> Dimensions { get; set; }

    /// <summary>
    /// Gets or Sets MaxGroupCount
    /// </summary>
    [JsonPropertyName("maxGroupCount")]
    public int? MaxGroupCount { get; set; }

    /// <summary>
    /// Gets or Sets Metrics
    /// </summary>
    [JsonPropertyName("metrics")]
    public IList<Metric> Metrics { get; set; }

    /// <summary>
    /// Gets or Sets StartGroup
    /// </summary>
    [JsonPropertyName("startGroup")]
    public int? StartGroup { get; set; }
}
