using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

/// <summary>
/// A dimension a GA4 property offers, as its metadata lists it.
/// </summary>
public class GA4DimensionMetadata
{
    [JsonPropertyName("apiName")]
    public string ApiName { get; set; }

    [JsonPropertyName("uiName")]
    public string UiName { get; set; }
}

/// <summary>
/// A metric a GA4 property offers, as its metadata lists it.
/// </summary>
public class GA4MetricMetadata
{
    [JsonPropertyName("apiName")]
    public string ApiName { get; set; }

    [JsonPropertyName("uiName")]
    public string UiName { get; set; }
}
