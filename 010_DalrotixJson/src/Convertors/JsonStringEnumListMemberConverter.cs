/*
 * Reads and writes List<TEnum> as a JSON array. Every element goes through one shared
 * JsonStringEnumMemberConverter, so the elements follow the same EnumMember string rules as single
 * enum values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// A list of enums as a JSON array of their EnumMember strings (see JsonStringEnumMemberConverter).
/// </summary>
public sealed class JsonStringEnumListMemberConverter<TEnum> : JsonConverter<List<TEnum>> where TEnum : struct, Enum
{
    private static readonly JsonStringEnumMemberConverter<TEnum> ItemConverter = new();

    public override List<TEnum>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Expected an array of {typeof(TEnum).Name}.");
        }

        var list = new List<TEnum>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // The reader is on the element's token here. A token that is neither a string nor a
            // number makes the item converter throw.
            list.Add(ItemConverter.Read(ref reader, typeof(TEnum), options));
        }

        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<TEnum> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var item in value)
        {
            ItemConverter.Write(writer, item, options);
        }
        writer.WriteEndArray();
    }
}
