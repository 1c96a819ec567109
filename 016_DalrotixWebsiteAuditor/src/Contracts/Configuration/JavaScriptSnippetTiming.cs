namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    /// <summary>
    /// When a snippet runs: before the page loads, after it has loaded, or immediately after load.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<JavaScriptSnippetTiming>))]
    public enum JavaScriptSnippetTiming
    {
        AfterLoad,
        BeforeLoad,
        /// <summary>As soon as the page has loaded, before the other after-load snippets and extraction.</summary>
        ImmediatelyAfterLoad,
    }
}
