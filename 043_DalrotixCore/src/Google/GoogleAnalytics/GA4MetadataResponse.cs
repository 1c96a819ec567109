/*
 * Maps a GA4 metadata JSON reply: its name plus the lists of dimension and metric descriptions.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4MetadataResponse
{
    [JsonPropertyName("name")]
    public string name { get; set; }

    [JsonPropertyName("dimensions")]
    public List<GA4DimensionMetadata> Dimensions { get; set; }

    [JsonPropertyName("metrics")]
    public List<GA4MetricMetadata> Metrics { get; set; }
}
