/*
 * Network connection kinds, from None through the cellular generations to Wimax and Other,
 * serialized by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionType
    {
        None,

        Cellular2g,

        Cellular3g,

        Cellular4g,

        Bluetooth,

        Ethernet,

        Wifi,

        Wimax,

        Other
    }
}
