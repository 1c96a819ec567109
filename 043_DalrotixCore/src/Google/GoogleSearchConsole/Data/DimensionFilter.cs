/*
 * One Search Console query filter, made of a dimension, an operator and an expression, serialized
 * under lower-case JSON names.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Data
{
    public class DimensionFilter
    {
        [JsonPropertyName("dimension")]
        public string Dimension { get; set; }

        [JsonPropertyName("operator")]
        public string Operator { get; set; }

        [JsonPropertyName("expression")]
        public string Expression { get; set; }
    }
}
