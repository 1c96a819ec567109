/*
 * The point in a request's life where interception applies: before the request is sent, or once
 * the headers are received.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InterceptionStage
    {
        Request,

        HeadersReceived
    }
}
