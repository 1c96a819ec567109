/*
 * The answer to a certificate error: either go on with the request or cancel it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Security
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CertificateErrorAction
    {
        Continue,

        Cancel
    }
}
