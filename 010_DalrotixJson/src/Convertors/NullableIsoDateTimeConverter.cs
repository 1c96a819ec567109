using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Converter used to encode datetime values.
/// </summary>
public class NullableIsoDateTimeConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// Null tokens, empty or whitespace strings all read as null; unparseable strings throw
    /// JsonException.
    /// </summary>
    public override DateTime? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var raw = reader.GetString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Common paths first
            if (reader.TryGetDateTime(out var dt))
            {
                return dt;
            }

            // Fallbacks: legacy YAML/JSON datasets may use plain "yyyy-MM-dd HH:mm:ss"
            if (DateTime.TryParse(
                    raw,
                    provider: null,
                    styles: System.Globalization.DateTimeStyles.RoundtripKind,
                    result: out dt))
            {
                return dt;
            }

            // A non-empty string that fails both parses throws here instead of returning null.
            throw new JsonException($"Unable to parse DateTime value: '{raw}'");
        }

        // If somehow a number we'll just do whatever BCL would do.
        return reader.GetDateTime();
    }

    /// <summary>
    /// Writes the round-trip "O" form, e.g. 2024-01-02T03:04:05.0000000Z for a UTC value, so Kind
    /// survives a read back.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value != null)
        {
            writer.WriteStringValue(value.Value.ToString("O")); // ISO 8601 format
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
