using System.Text.Json.Serialization;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// What the script built by JavaScriptSnippetWrapper hands back from the page.
    /// </summary>
    public sealed class SnippetReturnValue
    {
        [JsonPropertyName("value")]
        public object? Value { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
