/*
 * Carries script flags sent with a request; LastRefresh stays raw text and nothing here parses it.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests
{
    public sealed class ScriptParams
    {
        [JsonPropertyName("sampleExtraction")]
        public bool SampleExtraction { get; set; }

        [JsonPropertyName("lastRefresh")]
        public string LastRefresh { get; set; }
    }
}
