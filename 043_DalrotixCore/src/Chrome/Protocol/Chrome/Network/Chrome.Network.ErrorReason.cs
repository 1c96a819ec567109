/*
 * Network failure causes, from a general Failed through connection and name-resolution errors. The
 * converter writes each one as its member name, so renaming a member changes the wire value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Network
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorReason
    {
        Failed,

        Aborted,

        TimedOut,

        AccessDenied,

        ConnectionClosed,

        ConnectionReset,

        ConnectionRefused,

        ConnectionAborted,

        ConnectionFailed,

        NameNotResolved,

        InternetDisconnected,

        AddressUnreachable
    }
}
