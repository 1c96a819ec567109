/*
 * The five possible SameSite settings of a cookie, exchanged through the converter as name
 * strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CookieSameSite
    {
        Strict,

        Lax,

        Extended,

        None,

        Normal
    }
}
