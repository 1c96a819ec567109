using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Writes an enum as its EnumMember value (or its name); reads a name or EnumMember value
/// (case-insensitive) through EnumHelper.FromValueString, so an unknown string falls back to the
/// enum's DefaultEnumValue. A JSON number is read as the numeric value.
/// </summary>
public class JsonStringEnumMemberConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => EnumHelper.FromValueString<TEnum>(reader.GetString()!),
            JsonTokenType.Number => (TEnum)Enum.ToObject(typeof(TEnum), reader.GetInt64()),
            _ => throw new JsonException($"Cannot read {typeof(TEnum).Name} from {reader.TokenType}.")
        };
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToValueString() : value.ToString());
    }
}
