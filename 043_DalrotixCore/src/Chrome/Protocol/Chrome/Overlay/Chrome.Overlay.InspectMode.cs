/*
 * Modes for the inspect overlay: SearchForNode, SearchForUAShadowDOM or None, serialized by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Overlay
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InspectMode
    {
        SearchForNode,

        SearchForUAShadowDOM,

        None
    }
}
