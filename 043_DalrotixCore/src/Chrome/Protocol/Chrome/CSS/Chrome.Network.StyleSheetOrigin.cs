/*
 * Origin of a style sheet, read and written as a string rather than a number.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.CSS
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StyleSheetOrigin
    {
        Injected,

        /// <summary>
        /// A C# name cannot hold a hyphen, so EnumMember maps User_agent to user-agent.
        /// </summary>
        [EnumMember(Value = "user-agent")]
        User_agent,

        Inspector,

        Regular
    }
}
