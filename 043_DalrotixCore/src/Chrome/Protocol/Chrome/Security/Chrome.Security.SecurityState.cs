/*
 * Security level of a page or resource, one of five states from Unknown to Info, sent as names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Security
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SecurityState
    {
        Unknown,

        Neutral,

        Insecure,
        
        Secure,

        Info
    }
}
