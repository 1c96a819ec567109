using System.Collections;
using System.Text.Json;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Shared helpers for pulling typed values out of heterogeneously-shaped detail-source payloads.
/// Different detail sources emit different anonymous types (e.g. <c>IssueCountQueryResult</c>
/// has <c>Count</c>, <c>UrlMeasureQueryResult</c> has <c>Value</c>), so projections need
/// late-bound access.
///
/// <para>
/// Supports two input shapes:
/// <list type="bullet">
///   <item>Reflection-based objects (CQS query results, anonymous POCOs) — see <see cref="PropertyAccessorCache"/>.</item>
///   <item>JSON-loaded payloads represented as <see cref="JsonElement"/> objects.</item>
/// </list>
/// The dispatch is by reflection over the first non-null candidate name. JSON property names
/// are serialized in camelCase, so candidate names are matched case-insensitively for the
/// JsonElement path.
/// </para>
/// </summary>
internal static class ProjectionHelpers
{
    /// <summary>
    /// Pulls an integer count from any object that exposes a <c>Count</c>, <c>Value</c>, or
    /// (optionally) both. <paramref name="preferred"/> is consulted before <paramref name="fallback"/>.
    /// JSON property names are matched case-insensitively so e.g. both <c>count</c> and <c>Count</c> resolve.
    /// Returns <c>null</c> when neither property exists or no value could be coerced to an integer.
    /// </summary>
    internal static long? GetCountFromObject(object? item, string preferred = "Count", string fallback = "Value")
    {
        if (item is null)
        {
            return null;
        }

        // Only a JSON object takes this path; a JsonElement of any other kind (array, number,
        // null) has no public Count or Value getter, so it falls to the reflection path below and
        // returns null.
        if (item is JsonElement { ValueKind: JsonValueKind.Object } jsonObj)
        {
            // Case-insensitive property lookup for the JSON path.
            if (TryGetJsonProperty(jsonObj, preferred, out var preferredElement) ||
                TryGetJsonProperty(jsonObj, fallback, out preferredElement))
            {
                // The fallback reuses the same out variable, so whichever name matched first is
                // the one converted; a matched but non-numeric value yields null instead of trying
                // the other name.
                return JsonScalarToLong(preferredElement);
            }
            return null;
        }

        var type = item.GetType();
        // Reflection lookups are case-sensitive, unlike the JSON path, so "count" will not match a
        // Count property here.
        var getter = PropertyAccessorCache.TryGet(type, preferred)
                   ?? PropertyAccessorCache.TryGet(type, fallback);
        if (getter is null)
        {
            return null;
        }
        // A property that exists but holds null or a non-numeric value returns null without
        // consulting the fallback name.
        return ToLong(getter(item));
    }

    /// <summary>
    /// Returns the first non-null candidate value from a list of property names. Used by projections
    /// that need label/name strings off heterogeneously-shaped objects.
    /// </summary>
    internal static string? GetStringProperty(object? item, params string[] candidateNames)
    {
        if (item is null)
        {
            return null;
        }

        // On the JSON path a property whose value is an object, array or null is skipped and the
        // next candidate is tried, matching the first-non-null rule of the reflection path.
        if (item is JsonElement { ValueKind: JsonValueKind.Object } jsonObj)
        {
            foreach (var name in candidateNames)
            {
                if (TryGetJsonProperty(jsonObj, name, out var element))
                {
                    var s = JsonScalarToString(element);
                    if (s is not null)
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        var type = item.GetType();
        var rawValue = PropertyAccessorCache.TryGetFirstNonNull(item, type, candidateNames);
        // Non-string values are stringified with ToString, so a number or enum property also
        // satisfies a label lookup.
        return rawValue?.ToString();
    }

    /// <summary>
    /// Reads a single property/key from an object-or-JsonElement value. Returns null when not present.
    /// For the <see cref="JsonElement"/> path, name matching is case-insensitive.
    /// </summary>
    internal static object? GetProperty(object? item, string name)
    {
        if (item is null)
        {
            return null;
        }

        if (item is JsonElement { ValueKind: JsonValueKind.Object } jsonObj)
        {
            // The element is returned boxed and unconverted; callers pass it on to AsString or
            // ToLong to coerce it.
            return TryGetJsonProperty(jsonObj, name, out var element) ? element : null;
        }

        return PropertyAccessorCache.TryGet(item.GetType(), name)?.Invoke(item);
    }

    /// <summary>
    /// Coerces a value to a string. For <see cref="JsonElement"/>, returns the unquoted text for
    /// strings, the raw JSON text for numbers/booleans, and null for other kinds.
    /// </summary>
    internal static string? AsString(object? value) =>
        value switch
        {
            null => null,
            JsonElement e => JsonScalarToString(e),
            string s => s,
            _ => value.ToString(),
        };

    /// <summary>
    /// Coerces a value to a long. For <see cref="JsonElement"/>, only number (and number-as-string)
    /// kinds are accepted; everything else returns null.
    /// </summary>
    internal static long? ToLong(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case JsonElement e:
                return JsonScalarToLong(e);
            case long l: return l;
            case int i: return i;
            case short s: return s;
            case uint ui: return ui;
            case ushort us: return us;
            case byte b: return b;
            case sbyte sb: return sb;
            // Floating and decimal values truncate toward zero, e.g. 2.9 becomes 2 and -2.9
            // becomes -2.
            case float f: return (long)f;
            case double d: return (long)d;
            case decimal m: return (long)m;
            // The string is parsed with the current culture's number format; text that is not a
            // whole number returns null.
            case string str when long.TryParse(str, out var parsed): return parsed;
            default: return null;
        }
    }

    /// <summary>
    /// This is a linear scan, and on duplicate names differing only by case, the first one in
    /// document order wins.
    /// </summary>
    private static bool TryGetJsonProperty(JsonElement obj, string requestedName, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, requestedName, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Fractional numbers such as 3.7 fail TryGetInt64 and fall back to the double cast, which
    /// truncates to 3.
    /// </summary>
    private static long? JsonScalarToLong(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.TryGetInt64(out var l) ? l : (long?)value.GetDouble(),
        JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) => parsed,
        _ => null,
    };

    /// <summary>
    /// GetRawText keeps the JSON spelling, so 1.50 stays "1.50" and booleans become "true" or
    /// "false" in lowercase.
    /// </summary>
    private static string? JsonScalarToString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
            => value.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// A JSON array yields its elements, and any other JSON kind yields nothing. Strings count as a
    /// single value rather than as characters, and any other non-enumerable value yields itself as
    /// a single item.
    /// </summary>
    internal static IEnumerable<object?> AsEnumerable(object? source)
    {
        if (source is null)
        {
            yield break;
        }

        if (source is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in jsonElement.EnumerateArray())
                {
                    yield return item;
                }
            }
            yield break;
        }

        if (source is IEnumerable enumerable && source is not string)
        {
            foreach (var item in enumerable)
            {
                yield return item;
            }
            yield break;
        }

        yield return source;
    }
}
