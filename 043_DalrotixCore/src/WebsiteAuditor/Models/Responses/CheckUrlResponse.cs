/*
 * Pairs pre-audit results with the website audit record so both go back to the caller in one
 * response.
 */
using Dalrotix.Core.WebsiteAuditor.PreAudit;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public class CheckUrlResponse
{
    public PreAuditResults PreAuditResults { get; set; }
    public WebsiteAudit WebsiteAudit { get; set; }
}
