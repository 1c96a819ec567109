/*
 * Outcome of importing a website audit: success and error flags with a message, plus the audit
 * itself, which is fixed at construction.
 */
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Website
{
    public class WebsiteAuditImportResult
    {
        public bool IsSuccess { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public WebsiteAudit WebsiteAudit { get; }

        public WebsiteAuditImportResult(WebsiteAudit websiteAudit)
        {
            WebsiteAudit = websiteAudit;
        }
    }

}
