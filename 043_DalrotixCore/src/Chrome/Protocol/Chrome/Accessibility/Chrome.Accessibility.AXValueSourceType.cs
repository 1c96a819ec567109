/*
 * Names where an accessibility value comes from, such as an attribute, a style or the contents,
 * serialized as a name string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Accessibility
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AXValueSourceType
    {
        Attribute,

        Implicit,

        Style,

        Contents,

        Placeholder,

        RelatedElement
    }
}
