/*
 * Carries the outcome of creating a website audit: status flags, an optional error message, the
 * audit, and an optional crawl.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditCreationResult
{
	/// <summary>
	/// Neither constructor sets these flags, so both start false until assigned.
	/// </summary>
	public bool IsSuccess { get; set; }
	public bool IsError { get; set; }
	public string? ErrorMessage { get; set; }

	public WebsiteAudit WebsiteAudit { get; }
	public WebsiteAuditCrawl? WebsiteAuditCrawl { get; set; }

	public WebsiteAuditCreationResult(
		WebsiteAudit websiteAudit)
	{
		WebsiteAudit = websiteAudit;
	}
	
	public WebsiteAuditCreationResult(
		WebsiteAudit websiteAudit,
		WebsiteAuditCrawl websiteAuditCrawl)
	{
		WebsiteAudit = websiteAudit;
		WebsiteAuditCrawl = websiteAuditCrawl;
	}
}
