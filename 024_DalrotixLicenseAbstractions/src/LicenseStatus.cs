/*
 * Three license states, ordered None, Assigned and Activated, with a converter attached for JSON.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions;

[JsonConverter(typeof(JsonStringEnumMemberConverter<LicenseStatus>))]
public enum LicenseStatus
{
    None = 0,

    Assigned = 1,

    Activated = 2,
}
