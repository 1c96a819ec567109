/*
 * Reads a JSON rule value into a plain object. Null stays null, a number becomes decimal, a string
 * stays a string, and an array becomes a string array. Any other token gives null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.QueryBuilder;

public sealed class RuleValueJsonConverter : JsonConverter<object>
{
    /// <summary>
    /// Every type is assignable to object, so this accepts any target type.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
        => typeof(object).IsAssignableFrom(typeToConvert);

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.Number)
            return reader.GetDecimal();

        if (reader.TokenType == JsonTokenType.String)
            return reader.GetString();

        // Reads to the closing bracket and keeps only non-empty strings; e.g. ["a", "", 5, "b"]
        // gives ["a", "b"].
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            var list = new List<string>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray) break;
                if (reader.TokenType == JsonTokenType.String)
                {
                    var s = reader.GetString();
                    if (!string.IsNullOrEmpty(s)) list.Add(s);
                }
            }
            return list.ToArray();
        }

        return null;
    }

    public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
    }
}
