using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.StructuredData.Requests
{
    /// <summary>
    /// Asks for the structured data of one crawled URL, by its hash.
    /// </summary>
    public class StructuredDataUrlRequest : WebsiteAuditCrawlRequest
    {
        public long UrlHash { get; set; }
    }
}
