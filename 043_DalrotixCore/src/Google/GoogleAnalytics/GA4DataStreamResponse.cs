/*
 * One page of GA4 data streams, read from the JSON field dataStreams, plus the next-page token.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4DataStreamResponse
{

    [JsonPropertyName("dataStreams")]
    public List<GA4DataStream> DataStreams { get; set; }

    public string NextPageToken { get; set; }
}
