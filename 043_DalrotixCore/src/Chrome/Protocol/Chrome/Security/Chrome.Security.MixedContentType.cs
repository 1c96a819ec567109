using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Security
{
    /// <summary>
    ///     A description of mixed content (HTTPS resources loaded from HTTP) according to the
    ///     <a href="https://www.w3.org/TR/mixed-content/">Mixed Content</a> spec.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MixedContentType
    {
        Blockable,

        /// <summary>
        /// EnumMember supplies the hyphenated string. Blockable and None are sent as their plain
        /// member names.
        /// </summary>
        [EnumMember(Value = "optionally-blockable")]
        Optionally_blockable,
        
        None
    }
}
