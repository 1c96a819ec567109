using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

public sealed class AnyTypeToStringConverter : JsonConverter<object>
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Only enums and nullable enums are claimed, even though Read returns strings.
        if (!typeToConvert.IsEnum)
            return Nullable.GetUnderlyingType(typeToConvert)?.IsEnum ?? false;
        return true;
    }

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return reader.GetString() ?? string.Empty;

        if (reader.TokenType == JsonTokenType.Number)
            return reader.GetInt32().ToString(CultureInfo.InvariantCulture.NumberFormat);

        if (reader.TokenType is JsonTokenType.True or JsonTokenType.False)
            return reader.GetBoolean().ToString();

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // Skips the whole object so the reader ends on its closing token, as the serializer
            // requires.
            reader.Skip();
            return "(not supported)";
        }


        throw new JsonException($"Unsupported token type: {reader.TokenType}");
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
