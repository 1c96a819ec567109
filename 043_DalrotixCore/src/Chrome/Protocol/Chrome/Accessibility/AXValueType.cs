/*
 * Lists the kinds of value an accessibility node property can hold. The attached
 * StringEnumConverter makes Json.NET read and write each member as a name string instead of a
 * number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Accessibility
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AXValueType
    {
        Boolean,

        Tristate,

        BooleanOrUndefined,

        Idref,

        IdrefList,

        Integer,

        Node,

        NodeList,

        Number,

        String,

        ComputedString,

        Token,

        TokenList,

        DomRelation,

        Role,

        InternalRole,

        ValueUndefined
    }
}
