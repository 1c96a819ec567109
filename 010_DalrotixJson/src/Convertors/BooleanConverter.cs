using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Reads a bool from JSON true/false, from a number (non-zero is true) or from a string such as
/// "true", "false", "1", "0", "yes", "no", "on", "off" (case-insensitive). A null or empty value
/// reads as false. Writes a JSON bool.
/// </summary>
public sealed class BooleanConverter : JsonConverter<bool>
{
    public override bool HandleNull => true;

    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return ReadBoolean(ref reader) ?? false;
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        writer.WriteBooleanValue(value);
    }

    /// <summary>
    /// Null for a JSON null or an empty string; throws JsonException for text that is no boolean.
    /// </summary>
    internal static bool? ReadBoolean(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.TryGetInt64(out var number) ? number != 0 : reader.GetDouble() != 0;
            case JsonTokenType.String:
                return ParseBoolean(reader.GetString());
            default:
                throw new JsonException($"Cannot read a boolean from {reader.TokenType}.");
        }
    }

    internal static bool? ParseBoolean(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (bool.TryParse(text, out var value))
        {
            return value;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return number != 0;
        }

        return text.ToLowerInvariant() switch
        {
            "yes" or "y" or "on" => true,
            "no" or "n" or "off" => false,
            _ => throw new JsonException($"'{text}' is not a boolean.")
        };
    }
}
