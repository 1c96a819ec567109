/*
 * Maps a web stream's JSON details, the measurement id, Firebase app id and default URI, by their
 * camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4WebStreamData
{
    [JsonPropertyName("measurementId")]
    public string MeasurementId { get; set; }

    [JsonPropertyName("firebaseAppId")]
    public string FirebaseAppId { get; set; }

    [JsonPropertyName("defaultUri")]
    public string DefaultUri { get; set; }
}
