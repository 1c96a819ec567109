/*
 * Converts OpenIddict value collections to JSON text columns and back, using web serializer
 * defaults. Each writer returns null for an empty collection and each reader returns an empty
 * collection for null or empty text, so an empty value round-trips as a null column. Culture maps
 * are keyed by culture name in the JSON, and dates use the round-trip "O" format.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace Dalrotix.Api.Auth.OpenIddict;

internal static class OpenIddictJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string? Array(ImmutableArray<string> values)
    {
        // A default ImmutableArray is treated like an empty one, so no uninitialized array reaches
        // the serializer.
        return values.IsDefaultOrEmpty ? null : JsonSerializer.Serialize(values, Options);
    }

    public static ImmutableArray<string> ReadArray(string? json)
    {
        return string.IsNullOrEmpty(json)
            ? ImmutableArray<string>.Empty
            : JsonSerializer.Deserialize<ImmutableArray<string>>(json, Options);
    }

    public static string? Map(ImmutableDictionary<string, JsonElement> values)
    {
        return values.IsEmpty ? null : JsonSerializer.Serialize(values, Options);
    }

    public static ImmutableDictionary<string, JsonElement> ReadMap(string? json)
    {
        // A JSON literal null also yields the empty map through the fallback.
        return string.IsNullOrEmpty(json)
            ? ImmutableDictionary<string, JsonElement>.Empty
            : JsonSerializer.Deserialize<ImmutableDictionary<string, JsonElement>>(json, Options) ?? ImmutableDictionary<string, JsonElement>.Empty;
    }

    public static string? StringMap(ImmutableDictionary<string, string> values)
    {
        return values.IsEmpty ? null : JsonSerializer.Serialize(values, Options);
    }

    public static ImmutableDictionary<string, string> ReadStringMap(string? json)
    {
        // Keys of the rebuilt dictionary are compared ordinally.
        return string.IsNullOrEmpty(json)
            ? ImmutableDictionary<string, string>.Empty
            : (JsonSerializer.Deserialize<Dictionary<string, string>>(json, Options) ?? new Dictionary<string, string>()).ToImmutableDictionary(StringComparer.Ordinal);
    }

    public static string? Culture(ImmutableDictionary<CultureInfo, string> values)
    {
        if (values.IsEmpty)
        {
            return null;
        }

        // Keys become culture names, for example fr-FR, and ReadCulture turns them back with
        // CultureInfo.GetCultureInfo.
        var dictionary = values.ToDictionary(p => p.Key.Name, p => p.Value);
        return JsonSerializer.Serialize(dictionary, Options);
    }

    public static ImmutableDictionary<CultureInfo, string> ReadCulture(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return ImmutableDictionary<CultureInfo, string>.Empty;
        }

        var dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(json, Options) ?? new Dictionary<string, string>();
        return dictionary.ToImmutableDictionary(p => CultureInfo.GetCultureInfo(p.Key), p => p.Value);
    }

    public static string Now(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the stored offset, so text written by Now parses back to the same
    /// instant.
    /// </summary>
    public static DateTimeOffset? ReadDate(string? value) =>
        string.IsNullOrEmpty(value) ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
