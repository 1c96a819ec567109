/*
 * Carries one URL to spot-check, the audit crawl settings to apply, and the check's identifier.
 */
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.UrlChecker.Requests
{
    public class UrlSpotCheckerRequest
    {
        public string Url { get; set; }
        
        public WebsiteAuditCrawlSettings Settings { get; set; }
        
        public string CheckId { get; set; }
    }
}
