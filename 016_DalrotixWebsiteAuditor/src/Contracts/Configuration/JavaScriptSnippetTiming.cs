namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Whether a snippet runs before or after the page has loaded.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<JavaScriptSnippetTiming>))]
    public enum JavaScriptSnippetTiming
    {
        AfterPageLoad,
        BeforePageLoad,
    }
}
