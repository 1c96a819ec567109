/*
 * Extends the crawl request with a list of strings named Svgs.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
    public class HreflangExportRequest : WebsiteAuditCrawlRequest
    {
        public List<string> Svgs { get; set; }
    }
}
