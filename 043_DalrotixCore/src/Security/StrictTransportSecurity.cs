/*
 * Outcome categories for the Strict-Transport-Security header, ordered from None at zero to Yes at
 * 5.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<StrictTransportSecurity>))]
    public enum StrictTransportSecurity
    {
        None,
        Empty,
        Invalid,
        Disabled,
        LowerExpiry,
        Yes
    }
}
