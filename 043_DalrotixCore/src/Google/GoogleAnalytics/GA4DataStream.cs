using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

/// <summary>
/// A GA4 data stream ("properties/{id}/dataStreams/{id}"); only web streams (WEB_DATA_STREAM) carry WebStreamData.
/// </summary>
public class GA4DataStream
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("webStreamData")]
    public GA4WebStreamData WebStreamData { get; set; }
}
