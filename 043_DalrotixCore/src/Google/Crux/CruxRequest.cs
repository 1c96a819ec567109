/*
 * Request body that Newtonsoft.Json serializes with the lower camel-case names url, formFactor and
 * effectiveConnectionType.
 */
using Newtonsoft.Json;

namespace Dalrotix.Core.Google.Crux
{
    public class CruxRequest
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("formFactor")]
        public string FormFactor { get; set; }

        [JsonProperty("effectiveConnectionType")]
        public string EffectiveConnectionType { get; set; }
    }
}
