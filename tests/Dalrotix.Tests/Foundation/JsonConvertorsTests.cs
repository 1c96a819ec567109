/*
 * Checks the project's System.Text.Json converters, through JsonHelper and through plain
 * JsonSerializer. It covers lenient readers for booleans and numbers, hashes written as strings,
 * enums named by their EnumMember values with a default for unknown text, and free-form objects
 * read into plain .NET values. JsonHelper reads the camelCase names here into PascalCase
 * properties and writes them back in camelCase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class JsonConvertorsTests
{
    private sealed class Flags
    {
        [JsonConverter(typeof(BooleanConverter))] public bool On { get; set; }
        [JsonConverter(typeof(NullableBooleanConverter))] public bool? Maybe { get; set; }
        [JsonConverter(typeof(IntConverter))] public int Count { get; set; }
        [JsonConverter(typeof(LongToStringConverter))] public long Hash { get; set; }
        [JsonConverter(typeof(NullableLongToStringConverter))] public long? OtherHash { get; set; }
        /// <summary>
        /// The property is a string, but the converter reads a JSON boolean into it and writes it
        /// back as a boolean.
        /// </summary>
        [JsonConverter(typeof(StringToBooleanConverter))] public string HostOnly { get; set; } = "";
    }

    // Settings posted by the UI carry flags and numbers in loose forms; hashes travel as strings.
    [Fact]
    public void ReadsLooseFormsAndWritesHashesAsStrings()
    {
        // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so reading it from a
        // string keeps every digit. An empty string reads as null for the nullable boolean.
        var flags = JsonHelper.Deserialize<Flags>("""{"on":"yes","maybe":"","count":"12","hash":"9007199254740993","otherHash":null,"hostOnly":true}""")!;

        Assert.True(flags.On);
        Assert.Null(flags.Maybe);
        Assert.Equal(12, flags.Count);
        Assert.Equal(9007199254740993L, flags.Hash);
        Assert.Equal("true", flags.HostOnly);

        var json = JsonHelper.Serialize(flags);
        Assert.Contains("\"hash\":\"9007199254740993\"", json);
        Assert.Contains("\"hostOnly\":true", json);
        // Text that is not a recognised boolean form is rejected rather than read as false.
        Assert.Throws<JsonException>(() => JsonHelper.Deserialize<Flags>("""{"on":"perhaps"}"""));
    }

    public enum Outcome
    {
        [System.Runtime.Serialization.EnumMember(Value = "not-found")] NotFound,
        [System.Runtime.Serialization.EnumMember(Value = "ok")] Ok,
        /// <summary>
        /// None has no EnumMember value, so the converter has no custom name to use for it.
        /// </summary>
        None = 7,
    }

    /// <summary>
    /// DefaultEnumValue(7) names Fallback.None. Because the converter is attached to the type,
    /// plain JsonSerializer uses it with no options.
    /// </summary>
    [DefaultEnumValue(7)]
    [JsonConverter(typeof(JsonStringEnumMemberConverter<Fallback>))]
    public enum Fallback { First, None = 7 }

    // Enum members travel by their EnumMember value; an unknown string falls back to the enum's
    // DefaultEnumValue.
    [Fact]
    public void EnumMemberValuesRoundTripAndUnknownFallsBack()
    {
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumMemberConverter<Outcome>() } };
        Assert.Equal("\"not-found\"", JsonSerializer.Serialize(Outcome.NotFound, options));
        // "OK" is read as the member whose EnumMember value is "ok", so matching ignores case when
        // reading.
        Assert.Equal(Outcome.Ok, JsonSerializer.Deserialize<Outcome>("\"OK\"", options));
        Assert.Equal(Fallback.None, JsonSerializer.Deserialize<Fallback>("\"whatever\""));
    }

    // The default options read free-form objects into plain values, not JsonElement.
    [Fact]
    public void DictionaryOfObjectsReadsPlainValues()
    {
        var map = JsonHelper.Deserialize<Dictionary<string, object>>("""{"a":1,"b":"x","c":[true,null],"d":{"e":2.5}}""")!;

        // Whole numbers come back as long, arrays as List<object?>, nested objects as
        // Dictionary<string, object> and fractional numbers as double.
        Assert.Equal(1L, map["a"]);
        Assert.Equal("x", map["b"]);
        Assert.Equal(new object?[] { true, null }, (List<object?>)map["c"]);
        Assert.Equal(2.5, ((Dictionary<string, object>)map["d"])["e"]);
    }
}
