using System.Collections.Concurrent;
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
public sealed class StringEnumDescriptionConverterOld<TEnum> : JsonConverterFactory where TEnum : struct, Enum
{ 
    private static readonly ConcurrentDictionary<System.Type, JsonConverter> JsonConverterCache = new();

    /// <summary>
    /// Picks the nullable, list or plain converter for the requested type and caches it for later
    /// CreateConverter calls.
    /// </summary>
    public static JsonConverter? CreateJsonConverter(System.Type typeToConvert)
    {
        // Any Nullable<> type takes this branch, and the converter is always for TEnum? regardless
        // of the requested underlying type.
        if (Nullable.GetUnderlyingType(typeToConvert) is not null)
        {
            var nullableEnumConverter = new NullableEnumMemberConverter<TEnum>();
            JsonConverterCache.TryAdd(typeToConvert, nullableEnumConverter);
            return nullableEnumConverter;
        }

        //this is a hack to handle collections of enums
        if (typeToConvert == typeof(IList<TEnum>) || typeToConvert == typeof(List<TEnum>))
        {
            // JsonStringEnumListMemberConverter is used here as it stands.
            var listConverter = new JsonStringEnumListMemberConverter<TEnum>() as JsonConverter;
            JsonConverterCache.TryAdd(typeToConvert, listConverter);
            return listConverter;
        }

        var nonNullableEnumConverter = new EnumMemberConverter<TEnum>();
        JsonConverterCache.TryAdd(typeToConvert, nonNullableEnumConverter);
        return nonNullableEnumConverter;
    }

    public override bool CanConvert(System.Type typeToConvert)
    {
        if (typeToConvert == typeof(TEnum))
        {
            return true;
        }

        if (Nullable.GetUnderlyingType(typeToConvert) == typeof(TEnum))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The cache is checked first so each type gets one converter instance after its first request.
    /// </summary>
    public override JsonConverter? CreateConverter(System.Type typeToConvert, JsonSerializerOptions options)
    {
        if (!JsonConverterCache.TryGetValue(typeToConvert, out var converter))
        {
            return CreateJsonConverter(typeToConvert);
        }

        return converter;
    }

    /// <summary>
    /// Non-nullable form: anything that reads as null becomes default(T).
    /// </summary>
    private class EnumMemberConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        //https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/converters-how-to?pivots=dotnet-5-0#sample-basic-converter-to-support-an-enum-structure
        //sample to extend this to implement IList<T> and IList as well https://docs.microsoft.com/en-us/dotnet/standard/serialization/system-text-json-converters-how-to?pivots=dotnet-5-0#sample-custom-converter-to-support-a-type-that-implements-ilistt
        //adds this handling to list converters as well for System.Collections

        public override T Read(
            ref Utf8JsonReader reader,
            System.Type typeToConvert,
            JsonSerializerOptions options) =>
            Read<T>(ref reader).GetValueOrDefault();

        public override void Write(
            Utf8JsonWriter writer,
            T value,
            JsonSerializerOptions options)
        {
            Write<T>(writer, value);
        }
    }

    private class NullableEnumMemberConverter<T> : JsonConverter<T?> where T : struct, Enum
    {
        public override T? Read(
            ref Utf8JsonReader reader,
            System.Type typeToConvert,
            JsonSerializerOptions options) =>
            Read<T>(ref reader);

        public override void Write(
            Utf8JsonWriter writer,
            T? value,
            JsonSerializerOptions options)
        {
            Write<T>(writer, value);
        }
    }

    /// <summary>
    /// Shared by both converters; a null value or a value with no named member is written as JSON
    /// null.
    /// </summary>
    private static void Write<T>(Utf8JsonWriter writer, T? value) where T : struct, Enum
    {
        if (value != null)
        {
            var enumType = value.GetType();
            var enumMemberName = Enum.GetName(enumType, value);

            // step 1: static check of the base Enum value name, in case of unexpected value
            if (string.IsNullOrWhiteSpace(enumMemberName))
            {
                writer.WriteNullValue();
                return;
            }

            // step 2: use reflection to get the value of the description attribute, or just fall back to the member name
            var jsonValue = enumType
                                .GetRuntimeField(enumMemberName)
                                ?.GetCustomAttributes(false)
                                .OfType<DescriptionAttribute>()
                                .Select(x => x.Description)
                                .SingleOrDefault() //the order of getting this attribute doesn't matter since we are enforcing uniqueness
                            ?? enumMemberName;

            writer.WriteStringValue(jsonValue);
        }
        else
        {
            writer.WriteNullValue();
        }
    }

    /// <summary>
    /// Returns null for null tokens, empty strings, non-string tokens and text that matches neither
    /// a description nor a name.
    /// </summary>
    private static T? Read<T>(ref Utf8JsonReader reader) where T : struct, Enum
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();

            if (string.IsNullOrEmpty(stringValue))
            {
                return null;
            }

            // Description match is exact; SingleOrDefault throws if two members share the same
            // description.
            var enumMember = typeof(T)
                .GetMembers()
                .Where(x => x.GetCustomAttributes<DescriptionAttribute>().Any())
                .SingleOrDefault(x => x.GetCustomAttribute<DescriptionAttribute>().Description == stringValue)
                ?.Name;

            // Falls back to the raw text, matched against member names case-sensitively or as a
            // number.
            if (Enum.TryParse(enumMember ?? stringValue, out T enumValue))
            {
                return enumValue;
            }
        }

        return null;
    }
}
