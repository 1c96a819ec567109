/*
 * Which input device a synthesized gesture is sent as, serialized by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Input
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GestureSourceType
    {
        Default,

        Touch,

        Mouse
    }
}
