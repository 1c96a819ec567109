/*
 * How a navigation was started, such as by following a link, typing an address or reloading.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Page
{
    /// <summary>
    ///     Transition type.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransitionType
    {
        Link,

        Typed,

        /// <summary>
        /// The underscored names carry no EnumMember attribute, so the converter writes them
        /// exactly as spelled, for example Auto_bookmark.
        /// </summary>
        Auto_bookmark,

        Auto_subframe,

        Manual_subframe,

        Generated,

        Auto_toplevel,

        Form_submit,

        Reload,

        Keyword,

        Keyword_generated,
            
        Other
    }
}
