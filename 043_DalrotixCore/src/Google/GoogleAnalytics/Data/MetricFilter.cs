using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Filter on a single metric; the JSON names match the wire format, so renaming a property's
/// attribute changes what the service receives.
/// </summary>
public sealed class MetricFilter
{
    /// <summary>
    /// Gets or Sets ComparisonValue
    /// </summary>
    [JsonPropertyName("comparisonValue")]
    public string ComparisonValue { get; set; }

    /// <summary>
    /// Gets or Sets MetricName
    /// </summary>
    [JsonPropertyName("metricName")]
    public string MetricName { get; set; }

    /// <summary>
    /// Gets or Sets Not
    /// </summary>
    [JsonPropertyName("not")]
    public bool? Not { get; set; }

    /// <summary>
    /// Gets or Sets Operator__
    /// </summary>
    [JsonPropertyName("operator")]
    public string Operator__ { get; set; }
}
