using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Page
{
    /// <summary>
    ///     Resource type as it was perceived by the rendering engine.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourceType
    {
        /// <summary>
        /// Document is the zero member. There is no EnumMember, so each name, such as XHR or
        /// CSPViolationReport, is the JSON text.
        /// </summary>
        Document,

        Stylesheet,

        Image,

        Media,

        Font,

        Script,

        TextTrack,

        XHR,

        Fetch,

        EventSource,

        WebSocket,

        Manifest,

        SignedExchange,

        Ping,

        CSPViolationReport,

        Preflight,

        Other
    }
}
