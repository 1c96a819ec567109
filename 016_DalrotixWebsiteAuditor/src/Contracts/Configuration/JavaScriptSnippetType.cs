namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Extraction snippets return data, while Action snippets act on the page.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<JavaScriptSnippetType>))]
    public enum JavaScriptSnippetType
    {
        Extraction,
        Action,
    }
}
