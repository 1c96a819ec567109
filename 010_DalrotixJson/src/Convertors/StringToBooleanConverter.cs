using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// For string properties that hold a flag: reads a JSON bool (or a string) into "true"/"false" and
/// writes the text back as a JSON bool when it is one, else as a string.
/// </summary>
public sealed class StringToBooleanConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.True => bool.TrueString.ToLowerInvariant(),
            JsonTokenType.False => bool.FalseString.ToLowerInvariant(),
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => BooleanConverter.ReadBoolean(ref reader)!.Value ? "true" : "false",
            _ => throw new JsonException($"Cannot read a boolean from {reader.TokenType}.")
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        if (bool.TryParse(value, out var flag))
        {
            writer.WriteBooleanValue(flag);
        }
        else
        {
            writer.WriteStringValue(value);
        }
    }
}
