using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Name and type of one metric column, both kept as strings from the response.
/// </summary>
public sealed class MetricHeaderEntry
{
    /// <summary>
    /// Gets or Sets Name
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or Sets Type
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }
}
