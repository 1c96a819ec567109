/*
 * Holds one shared JsonSerializerOptions used for request bodies and replies. It writes camelCase
 * names and omits nulls, reads names in any case, and writes enums as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Licensing.Desktop.Api.Client.Http;

public static class JsonSerializerOptionsProvider
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };
}
