/*
 * Response returned when an audit starts; it carries the audit and, optionally, its crawl.
 */
using Dalrotix.Core.HttpServer.Models;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public class StartResponse : BaseResponse
{
    /// <summary>
    /// Get-only, so it can be set only through a constructor; the parameterless constructor leaves
    /// both properties null.
    /// </summary>
    public WebsiteAudit WebsiteAudit { get; }
    
    public WebsiteAuditCrawl WebsiteAuditCrawl { get; set; }
    
    public StartResponse()
    {
    }

    public StartResponse(WebsiteAudit websiteAudit)
    {
        WebsiteAudit = websiteAudit;
    }
    
    public StartResponse(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl)
    {
        WebsiteAudit = websiteAudit;
        WebsiteAuditCrawl = websiteAuditCrawl;
    }
}
