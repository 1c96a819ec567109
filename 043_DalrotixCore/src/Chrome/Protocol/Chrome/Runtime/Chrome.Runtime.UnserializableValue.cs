/*
 * Maps numeric values that JSON cannot express to fixed string forms.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Runtime
{
    /// <summary>
    ///     Primitive value which cannot be JSON-stringified.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UnserializableValue
    {
        Infinity,

        NaN,

        /// <summary>
        /// EnumMember supplies the leading minus sign that a C# name cannot start with, so
        /// _Infinity travels as -Infinity and _0 as -0.
        /// </summary>
        [EnumMember(Value = "-Infinity")]
        _Infinity,

        [EnumMember(Value = "-0")]
        _0
    }
}
