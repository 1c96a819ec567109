/*
 * The two memory pressure levels, Moderate and Critical, sent as name strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Memory
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PressureLevel
    {
        Moderate,

        Critical
    }
}
