/*
 * Names the native markup that a computed accessibility value came from, such as a label or a
 * caption, carried in JSON as the member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Accessibility
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AXValueNativeSourceType
    {
        Figcaption,

        Label,

        Labelfor,

        Labelwrapped,

        Legend,

        Tablecaption,

        Title,

        Other
    }
}
