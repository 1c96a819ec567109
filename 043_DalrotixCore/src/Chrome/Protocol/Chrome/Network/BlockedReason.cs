/*
 * Why a network request was blocked, read and written as a string.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BlockedReason
    {
        Csp,

        /// <summary>
        /// Two members use EnumMember, so their hyphenated wire forms, mixed-content and
        /// subresource-filter, round-trip through the converter.
        /// </summary>
        [EnumMember(Value = "mixed-content")]
        Mixed_content,

        Origin,

        Inspector,

        [EnumMember(Value = "subresource-filter")]
        Subresource_filter,

        Other
    }
}
