/*
 * Run modes with implicit values 0 to 3, so Desktop is the default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions;

[JsonConverter(typeof(JsonStringEnumMemberConverter<Mode>))]
public enum Mode
{
    Desktop,
    Client,
    Server,
    Web,
}
