namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Extraction snippets return data, while Action and BeforeExtraction snippets act on the page.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<JavaScriptSnippetType>))]
    public enum JavaScriptSnippetType
    {
        Extraction,
        Action,
        /// <summary>Runs on the page before extraction (e.g. tagging links), like Action.</summary>
        BeforeExtraction,
    }
}
