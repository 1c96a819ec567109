using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// This is here because System.Text.Json currently has issues with serialising read only collections
/// and also V people don't expect collections exposed as ReadOnlyCollection either
/// </summary>
public sealed class ReadOnlyCollectionJsonConverter : JsonConverterFactory
{
    /// <summary>
    /// Tell the Serializer if we can convert this thing
    /// </summary>
    /// <param name="typeToConvert"></param>
    /// <returns></returns>
    public override bool CanConvert(System.Type typeToConvert) => 
        typeToConvert.IsGenericType && 
        typeToConvert.GetGenericTypeDefinition() == typeof(ReadOnlyCollection<>);

    /// <summary>
    /// Create the converter. This is using the non-generic class as the use of generics to create
    /// the converter didn't like deeply nested classes (at least in Dalrotix)
    /// </summary>
    /// <param name="typeToConvert"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    public override JsonConverter CreateConverter(System.Type typeToConvert, JsonSerializerOptions options)
    {
        // ReadOnlyCollection<> has exactly one type argument, so index 0 is the element type.
        var elemType = typeToConvert.GetGenericArguments()[0];
        return (JsonConverter)Activator.CreateInstance(
            typeof(ReadOnlyCollectionConverter<>).MakeGenericType(elemType))!;
    }

    /// <summary>
    /// Reads through List&lt;T&gt; and wraps it, so the wire format is a plain JSON array both
    /// ways.
    /// </summary>
    private sealed class ReadOnlyCollectionConverter<T> : JsonConverter<ReadOnlyCollection<T>>
    {
        /// <summary>
        /// A JSON null gives a null collection; an empty array gives an empty read-only collection.
        /// </summary>
        public override ReadOnlyCollection<T>? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            var temp = JsonSerializer.Deserialize<List<T>>(ref reader, options);
            return temp == null ? null : new ReadOnlyCollection<T>(temp);
        }

        /// <summary>
        /// Serializing as IEnumerable&lt;T&gt; picks the built-in array handling instead of
        /// recursing back into this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ReadOnlyCollection<T> value, JsonSerializerOptions options)
        {
            // Write just the array – identical wire format to List<T>
            JsonSerializer.Serialize<IEnumerable<T>>(writer, value, options);
        }
    }
}
