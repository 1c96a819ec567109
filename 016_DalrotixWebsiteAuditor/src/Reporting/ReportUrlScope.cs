namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    /// <summary>
    /// URL classification used to scope a report.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ReportUrlScope>))]
    public enum ReportUrlScope
    {
        All,
        Internal,
        External,
        Resource,
        /// <summary>Internal URLs found beyond the crawl limit (Lost and Found columns).</summary>
        InternalBeyondLimit,
    }
}
