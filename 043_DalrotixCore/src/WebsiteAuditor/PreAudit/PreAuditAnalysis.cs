/*
 * Holds a pre-audit result as a three-level tree: an analysis has sections, each section has
 * categories, and each category has items with icon, name and label strings.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

public class PreAuditAnalysis
{
	public List<PreAuditAnalysisSection> Sections { get; set; }

	public PreAuditAnalysis()
	{
		// Each constructor starts its list empty so callers can add at once, though the public
		// setters still allow replacing it with null.
		Sections = new List<PreAuditAnalysisSection>();
	}
}

public class PreAuditAnalysisSection
{
	public string Name { get; set; }
	public List<PreAuditAnalysisCategory> Categories { get; set; }

	public PreAuditAnalysisSection()
	{
		Categories = new List<PreAuditAnalysisCategory>();
	}
}

public class PreAuditAnalysisCategory
{
	public string Name { get; set; }
	public List<PreAuditAnalysisItem> Items { get; set; }

	public PreAuditAnalysisCategory()
	{
		Items = new List<PreAuditAnalysisItem>();
	}
}

public class PreAuditAnalysisItem
{
	public string Icon { get; set; }
	public string Name { get; set; }
	public string Label { get; set; }
}
