/*
 * How emulated virtual time behaves: it keeps advancing, pauses, or pauses while network fetches
 * are pending.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Emulation
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum VirtualTimePolicy
    {
        Advance,

        Pause,

        PauseIfNetworkFetchesPending
    }
}
