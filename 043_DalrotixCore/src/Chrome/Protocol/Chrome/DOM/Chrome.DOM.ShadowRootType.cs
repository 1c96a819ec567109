/*
 * Kind of shadow root attached to a DOM element, exchanged as a string through the enum converter.
 */
#region Using Directives

using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#endregion

namespace Dalrotix.Core.Chrome.Protocol.Chrome.DOM
{
    /// <summary>
    ///     Shadow root type.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ShadowRootType
    {
        /// <summary>
        /// EnumMember makes the converter write and accept user-agent here, instead of User_agent.
        /// </summary>
        [EnumMember(Value = "user-agent")]
        User_agent,

        Open,

        Closed
    }
}
