/*
 * Kind of DOM change that a breakpoint fires on, carried as a hyphenated string.
 */
#region Using Directives

using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#endregion

namespace Dalrotix.Core.Chrome.Protocol.Chrome.DOMDebugger
{
    /// <summary>
    ///     DOM breakpoint type.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DOMBreakpointType
    {
        /// <summary>
        /// Each member needs an EnumMember value because hyphenated wire names such as
        /// subtree-modified are not valid C# identifiers.
        /// </summary>
        [EnumMember(Value = "subtree-modified")]
        Subtree_modified,

        [EnumMember(Value = "attribute-modified")]
        Attribute_modified,

        [EnumMember(Value = "node-removed")]
        Node_removed
    }
}
