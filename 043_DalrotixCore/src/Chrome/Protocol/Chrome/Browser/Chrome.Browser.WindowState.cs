/*
 * The four states a browser window can be in, serialized by name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Browser
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WindowState
    {
        Normal,

        Minimized,

        Maximized,

        Fullscreen
    }
}
