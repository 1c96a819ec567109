/*
 * Request data carrying a crawl id, a hint id string and a Root flag.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
    public class HintExportRequest
    {
        public long WebsiteAuditCrawlId { get; set; }

        public string HintId { get; set; }
        
        public bool Root { get; set; }
    }
}
