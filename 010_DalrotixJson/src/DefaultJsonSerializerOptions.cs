/*
 * Builds the shared System.Text.Json option sets: camel case (the default, compact and indented),
 * Pascal case (names as declared, compact and indented) and lower snake case. Every set gets the
 * same encoder, the same lenient reading rules, a new reflection resolver and the same eight
 * custom converters. The sets differ only in naming policies, indentation and converter order.
 * UpdateControllerJsonSerializerOptions copies the camel-case rules onto an options object the
 * caller already owns.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Json;

public static class DefaultJsonSerializerOptions
{
    /// <summary>
    /// Expression-bodied, so each read creates a new DefaultJsonTypeInfoResolver; each options set
    /// therefore gets its own resolver, and modifiers added to one do not reach the others.
    /// </summary>
    public static IJsonTypeInfoResolver? Context => InitContext();

    /// <summary>
    /// Backing store for InitDictionaryStringObjectJsonConverter, null until that method first
    /// runs; the option sets below create their own converter instances instead.
    /// </summary>
    private static DictionaryStringObjectJsonConverter? dictionaryStringObjectJsonConverter;

    /// <summary>
    /// Must stay above the option fields: static initializers run top to bottom, so if this were
    /// declared below them they would copy a null encoder.
    /// </summary>
    private static readonly JavaScriptEncoder Encoder = InitEncoder();

    /// <summary>
    /// No PropertyNamingPolicy, so a property UserId is written and matched as "UserId".
    /// </summary>
    public static readonly JsonSerializerOptions PascalJsonSerializerOptions = InitPascalJsonSerializerOptions();

    public static readonly JsonSerializerOptions PascalIndentedJsonSerializerOptions = InitPascalIndentedJsonSerializerOptions();

    public static readonly JsonSerializerOptions CamelCaseJsonSerializerOptions = InitCamelCaseJsonSerializerOptions();

    public static readonly JsonSerializerOptions CamelCaseFormattedOptions = InitCamelCaseJsonSerializerOptions(indented: true);

    public static readonly JsonSerializerOptions SnakeCaseJsonSerializerOptions = InitSnakeCaseJsonSerializerOptions();

    /// <summary>
    /// Returns the same camel-case instance, not a copy, which is also the object JsonHelper falls
    /// back to.
    /// </summary>
    public static JsonSerializerOptions Default => CamelCaseJsonSerializerOptions;

    /// <summary>
    /// Mutates the caller's options in place but leaves Encoder and TypeInfoResolver untouched;
    /// converters are appended, so a second call on the same object adds each one twice.
    /// </summary>
    public static void UpdateControllerJsonSerializerOptions(JsonSerializerOptions targetOptions)
    {
        // Exceptions are swallowed; options already used for serialization throw
        // InvalidOperationException when changed, and settings assigned before that throw stay
        // applied.
        try
        {
            targetOptions.PropertyNameCaseInsensitive = false;
            targetOptions.WriteIndented = false;
            // Quoted numbers such as "42" bind to numeric properties on reading; writing still
            // emits plain numbers.
            targetOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString;
            targetOptions.AllowTrailingCommas = true;
            targetOptions.ReadCommentHandling = JsonCommentHandling.Skip;
            targetOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            targetOptions.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
            targetOptions.UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip;
            targetOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            // System.Text.Json uses the first converter in the list whose CanConvert accepts a
            // type, so order matters wherever two converters could claim the same type.
            targetOptions.Converters.Add(new NullableBooleanConverter());
            targetOptions.Converters.Add(new BooleanConverter());
            targetOptions.Converters.Add(new IntConverter());
            targetOptions.Converters.Add(new NullableIsoDateTimeConverter());
            targetOptions.Converters.Add(new NullableIntConverter());
            targetOptions.Converters.Add(new DictionaryStringObjectJsonConverter());
            targetOptions.Converters.Add(new DictionaryStringStringJsonConverter());
            targetOptions.Converters.Add(new ReadOnlyCollectionJsonConverter());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Camel case for properties and dictionary keys: UserId is written as "userId", and because
    /// matching is case-sensitive an incoming "UserID" does not bind. indented only toggles
    /// WriteIndented, which is the sole difference between the two camel-case sets.
    /// </summary>
    private static JsonSerializerOptions InitCamelCaseJsonSerializerOptions(bool indented = false)
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            WriteIndented = indented,
            Encoder = Encoder,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = Context,
            Converters =
            {
                new NullableBooleanConverter(),
                new NullableIsoDateTimeConverter(),
                new BooleanConverter(),
                new IntConverter(),
                new NullableIntConverter(),
                new DictionaryStringObjectJsonConverter(),
                new DictionaryStringStringJsonConverter(),
                new ReadOnlyCollectionJsonConverter()
            }
        };
    }

    /// <summary>
    /// Neither a naming nor a dictionary key policy is set, so names go out exactly as declared and
    /// incoming names must match them case-sensitively.
    /// </summary>
    private static JsonSerializerOptions InitPascalJsonSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            WriteIndented = false,
            Encoder = Encoder,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            ReadCommentHandling = JsonCommentHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = Context,
            Converters =
            {
                new NullableBooleanConverter(),
                new BooleanConverter(),
                new NullableIsoDateTimeConverter(),
                new IntConverter(),
                new NullableIntConverter(),
                new DictionaryStringObjectJsonConverter(),
                new DictionaryStringStringJsonConverter(),
                new ReadOnlyCollectionJsonConverter()
            }
        };
    }

    /// <summary>
    /// Same as the compact Pascal set except for WriteIndented and the relative order of
    /// IntConverter and NullableIsoDateTimeConverter.
    /// </summary>
    private static JsonSerializerOptions InitPascalIndentedJsonSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            WriteIndented = true,
            Encoder = Encoder,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            ReadCommentHandling = JsonCommentHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = Context,
            Converters =
            {
                new NullableBooleanConverter(),
                new BooleanConverter(),
                new IntConverter(),
                new NullableIsoDateTimeConverter(),
                new NullableIntConverter(),
                new DictionaryStringObjectJsonConverter(),
                new DictionaryStringStringJsonConverter(),
                new ReadOnlyCollectionJsonConverter()
            }
        };
    }

    /// <summary>
    /// SnakeCaseLower turns property UserId and dictionary key "UserId" into "user_id" on output;
    /// on input only the property name "user_id" binds.
    /// </summary>
    private static JsonSerializerOptions InitSnakeCaseJsonSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            WriteIndented = false,
            Encoder = Encoder,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            TypeInfoResolver = Context,
            Converters =
            {
                new NullableBooleanConverter(),
                new BooleanConverter(),
                new IntConverter(),
                new NullableIsoDateTimeConverter(),
                new NullableIntConverter(),
                new DictionaryStringObjectJsonConverter(),
                new DictionaryStringStringJsonConverter(),
                new ReadOnlyCollectionJsonConverter()
            }
        };
    }

    /// <summary>
    /// Creates one instance on the first call and returns that same instance on later calls.
    /// </summary>
    public static DictionaryStringObjectJsonConverter InitDictionaryStringObjectJsonConverter()
    {
        return dictionaryStringObjectJsonConverter ?? (dictionaryStringObjectJsonConverter = new DictionaryStringObjectJsonConverter());
    }

    private static IJsonTypeInfoResolver InitContext()
    {
        return new DefaultJsonTypeInfoResolver();
    }

    private static JavaScriptEncoder InitEncoder()
    {
        TextEncoderSettings textEncoderSettings = new TextEncoderSettings();
        textEncoderSettings.AllowRange(UnicodeRanges.All);
        return JavaScriptEncoder.Create(textEncoderSettings);
    }
}
