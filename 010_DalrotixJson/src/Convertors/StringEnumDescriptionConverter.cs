using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Converter that creates JsonConverter from an enum based on the Description of the enum member rather than the member value.
/// This is useful for preserving the use of strings being serialized instead of integer enum values.
/// Works with nullable enums, converting both ways.
/// </summary>
/// <typeparam name="TEnum">The type of enum to convert.</typeparam>
/// <remarks>
/// This code has been re-written to be compatible with System.Text.Json and avoid the use of reflection at runtime
/// and generics in the creation of the converter itself
/// </remarks>
public class StringEnumDescriptionConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Cache struct for the dictionary that maps:
    /// <br /> - description -> value
    /// </summary>
    private static readonly ConcurrentDictionary<System.Type, Dictionary<string, object>> DescriptionCache = new();

    /// <summary>
    /// Check if this type is compatible with this serializer
    /// </summary>
    /// <param name="typeToConvert"></param>
    /// <returns></returns>
    public override bool CanConvert(System.Type typeToConvert)
    {
        if (typeToConvert == typeof(TEnum))
        {
            return true;
        }

        // Nullable<TEnum> is handled by the serializer wrapping this converter for TEnum
        return false;
    }

    /// <summary>
    /// Convert the JSON Value into our Enum Value
    /// https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/converters-how-to?pivots=dotnet-5-0#sample-basic-converter-to-support-an-enum-structure
    /// Main difference is this supports a value that is a Description attribute in the Enum type
    /// </summary>
    public override TEnum Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return default;
        }

        if (reader.TokenType != JsonTokenType.String)
        {
            return default;
        }

        var raw = reader.GetString();
        if (string.IsNullOrEmpty(raw))
        {
            return default;
        }

        var enumType = Nullable.GetUnderlyingType(typeof(TEnum)) ?? typeof(TEnum);
        // The description map is built once per enum type and shared across threads.
        var cache = DescriptionCache.GetOrAdd(enumType, BuildDescriptionCache);

        // Description match is exact and case-sensitive; member names are matched ignoring case,
        // and description wins when both match.
        if (cache.TryGetValue(raw!, out var cachedValue))
        {
            return (TEnum)cachedValue;
        }

        // Enum.TryParse also accepts numeric strings, so "3" reads as the member with value 3 even
        // if undefined.
        if (Enum.TryParse(raw, ignoreCase: true, out TEnum parsed))
        {
            return parsed;
        }

        // fallback when the raw value has no matching enum member
        return default;
    }

    /// <summary>
    /// Members without a Description, or with an empty one, are left out; on duplicate descriptions
    /// the later field wins.
    /// </summary>
    private static Dictionary<string, object> BuildDescriptionCache(System.Type enumType)
    {
        var map = new Dictionary<string, object>();

        foreach (var field in enumType
                     .GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var description = field
                .GetCustomAttribute<DescriptionAttribute>()?.Description;

            if (!string.IsNullOrEmpty(description))
            {
                var runtimeValue = field.GetValue(null)!;
                map[description!] = runtimeValue;
            }
        }

        return map;
    }

    /// <summary>
    /// Convert our Enum Value into a JSON value
    /// </summary>
    /// <remarks>
    /// Still using reflection to write the Enum values.
    /// We only hit this every time we save an AuditCase to serialize which should be reasonably manageable
    /// </remarks>
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        var enumType = value.GetType();
        var enumMemberName = Enum.GetName(enumType, value);

        // Step 1: static check of the base Enum value name, in case of unexpected value
        if (string.IsNullOrWhiteSpace(enumMemberName))
        {
            writer.WriteNullValue();
            return;
        }

        // Step 2: try and get the description or just fall back to the member name
        var jsonValue = enumType
            .GetRuntimeField(enumMemberName)
            ?.GetCustomAttributes(false)
            .OfType<DescriptionAttribute>()
            .Select(x => x.Description)
            .SingleOrDefault()
                        ?? enumMemberName;

        writer.WriteStringValue(jsonValue);
    }
}
