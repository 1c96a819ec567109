using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// One snippet run on one page: a row of the JavaScriptSnippetResult table. Value is object-typed,
    /// so it is stored as TEXT (added by a later migration); multi-column values are stored as the
    /// JSON array SerializedValues.
    /// </summary>
    public sealed class JavaScriptSnippetResult
    {
        public int KeyHash { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public object? Value { get; set; }

        [JsonIgnore]
        public string[]? Values { get; set; }

        public string? SerializedValues => Values is null ? null : JsonSerializer.Serialize(Values);

        public string? Error { get; set; }

        public double ExecutionTimeMs { get; set; }
    }
}
