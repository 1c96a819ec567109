using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Dimension condition inside a segment. Comparison values stay strings, and MinComparisonValue and
/// MaxComparisonValue hold the two ends of a range operator. CaseSensitive is nullable, so null
/// leaves the choice to the service.
/// </summary>
public sealed class SegmentDimensionFilter
{
    /// <summary>
    /// Gets or Sets CaseSensitive
    /// </summary>
    [JsonPropertyName("caseSensitive")]
    public bool? CaseSensitive { get; set; }

    /// <summary>
    /// Gets or Sets DimensionName
    /// </summary>
    [JsonPropertyName("dimensionName")]
    public string DimensionName { get; set; }

    /// <summary>
    /// Gets or Sets Expressions
    /// </summary>
    [JsonPropertyName("expressions")]
    public IList<string> Expressions { get; set; }

    /// <summary>
    /// Gets or Sets MaxComparisonValue
    /// </summary>
    [JsonPropertyName("maxComparisonValue")]
    public string MaxComparisonValue { get; set; }

    /// <summary>
    /// Gets or Sets MinComparisonValue
    /// </summary>
    [JsonPropertyName("minComparisonValue")]
    public string MinComparisonValue { get; set; }

    /// <summary>
    /// Gets or Sets Operator__
    /// </summary>
    [JsonPropertyName("operator")]
    public string Operator__ { get; set; }
}
