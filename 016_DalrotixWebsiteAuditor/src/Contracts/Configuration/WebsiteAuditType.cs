namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    /// <summary>
    /// Kind of audit run; Sample pairs with the sample crawl depth and per-depth limits.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<WebsiteAuditType>))]
    public enum WebsiteAuditType
    { 
        Standard,
        Sample,
        Data,
        Extraction,
        /// <summary>A crawl brought in for its reports only: the audit job builds no exports for it.</summary>
        ReportImportOnly,
    }
}
