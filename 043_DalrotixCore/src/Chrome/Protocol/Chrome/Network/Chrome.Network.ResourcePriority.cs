/*
 * Five loading priorities declared from VeryLow to VeryHigh, so their underlying integers, 0 to 4,
 * rise with priority.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourcePriority
    {
        VeryLow,

        Low,

        Medium,

        High,

        VeryHigh
    }
}
