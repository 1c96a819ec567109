/*
 * Carries the outcome of syncing one website audit: success and error flags, which input file
 * groups were missing, and an optional error message.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditSyncResult
{
    public WebsiteAudit WebsiteAudit { get; }
    public bool IsSuccess { get; set; }
    public bool IsError { get; set; }
    public bool XmlSitemapFilesMissing { get; set; }
    public bool UrlListFilesMissing { get; set; }
    public string? ErrorMessage { get; set; }

    public WebsiteAuditSyncResult(WebsiteAudit websiteAudit)
    {
        WebsiteAudit = websiteAudit;
    }
}
