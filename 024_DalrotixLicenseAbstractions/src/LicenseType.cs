using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions;

/// <summary>
/// Values are not contiguous and are serialised as strings; keep existing names stable.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<LicenseType>))]
public enum LicenseType
{
    None = -1,
    Free = 0,
    Trial = 1,
    Pro = 3,
    Friend = 5,
    Lite = 10,
    Server = 11,
    Cloud = 12,
    Consultancy = 13,
    Ninja = 9345866,
}
