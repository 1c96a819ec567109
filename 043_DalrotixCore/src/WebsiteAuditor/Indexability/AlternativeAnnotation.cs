/*
 * Record for one alternate link found in a crawl: its URL and hash, its media value, the owning
 * crawl id and, optionally, the linking page's hash.
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    public sealed record AlternativeAnnotation
    {
        public long Id { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.NullableLongToStringConverter))]
        public long? ParentUrlHash { get; set; }
        public string Url { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
        public long UrlHash { get; set; }
        public string Media { get; set; }
    }
}
