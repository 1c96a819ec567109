/*
 * Request models for hint operations. Each one extends WebsiteAuditCrawlRequest with the names,
 * sheet, section, template or URL identifiers that a particular call needs.
 */
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Hints.Models.Requests;

public sealed class HintRequest : WebsiteAuditCrawlRequest
{
	public string Name { get; set; }

	public string SheetName { get; set; }

	/// <summary>
	/// Nullable, so a caller can leave it unset, which is different from true or false.
	/// </summary>
	public bool? Indexable { get; set; }

	public bool Root { get; set; }

	public int TemplateNumber { get; set; }

	public string ExportFileName { get; set; }
	public string ExportFolder { get; set; }
}

public class WebsiteAuditCrawlSheetNameRequest : WebsiteAuditCrawlRequest
{
	public string SheetName { get; set; }
}

public sealed class SectionHintsRequest : WebsiteAuditCrawlSheetNameRequest
{
	public string SectionName { get; set; }
	public string SubSectionName { get; set; }

	public int Id { get; set; }
	public int TemplateNumber { get; set; }
}

public sealed class UrlSheetNameRequest : WebsiteAuditCrawlSheetNameRequest
{
	public long UrlId { get; set; }
}
