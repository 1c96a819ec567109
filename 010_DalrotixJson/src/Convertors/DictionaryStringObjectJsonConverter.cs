/*
 * Converts between JSON objects and Dictionary<string, object> by walking the reader token by
 * token. Read runs the property loop and ReadValue maps each value token. ReadValue calls back
 * into Read for nested objects and loops itself for arrays, so nesting of any depth recurses
 * through these two methods. Write hands each non-null value to JsonSerializer with its runtime
 * type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Reads a JSON object into Dictionary&lt;string, object&gt; with plain .NET values (string, long,
/// double, bool, null, nested dictionaries and List&lt;object&gt;) instead of JsonElement; writes
/// each value by its runtime type. Keys are kept as written.
/// </summary>
public sealed class DictionaryStringObjectJsonConverter : JsonConverter<Dictionary<string, object>>
{
    public override Dictionary<string, object>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Read must be entered on StartObject, and ReadValue relies on this when it recurses for a
        // nested object.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Expected a JSON object, got {reader.TokenType}.");
        }

        var dictionary = new Dictionary<string, object>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return dictionary;
            }

            // The reader stands on a PropertyName token here, so GetString yields the key. A
            // repeated key overwrites the earlier value.
            var key = reader.GetString()!;
            reader.Read();
            // A JSON null is stored as a null value despite the non-nullable value type.
            dictionary[key] = ReadValue(ref reader, options)!;
        }

        throw new JsonException("Unexpected end of JSON.");
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, item) in value)
        {
            writer.WritePropertyName(key);
            if (item is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                // The value is serialized by its runtime type with the same options, so any
                // converter registered for that type applies.
                JsonSerializer.Serialize(writer, item, item.GetType(), options);
            }
        }
        writer.WriteEndObject();
    }

    private object? ReadValue(ref Utf8JsonReader reader, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                // A number that fits in a long is boxed as long, so 42 gives 42L. A value such as
                // 1.5 or 1e30 does not fit and becomes a double.
                return reader.TryGetInt64(out var number) ? (object)number : reader.GetDouble();
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.StartObject:
                return Read(ref reader, typeof(Dictionary<string, object>), options);
            case JsonTokenType.StartArray:
                var list = new List<object?>();
                // Each ReadValue call leaves the reader on the element's last token, so the next
                // Read moves to the following element or to EndArray.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    list.Add(ReadValue(ref reader, options));
                }
                return list;
            default:
                throw new JsonException($"Unexpected token {reader.TokenType}.");
        }
    }
}
