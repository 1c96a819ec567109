namespace Dalrotix.WebsiteAuditor.Abstractions.Features;

/// <summary>
/// Feature flags for logically separating modules.
/// IMPORTANT USAGE: ONLY MARK A FLAG AS TRUE WHEN YOU ARE ALREADY SURE THE CODE WORKS IN PRODUCTION.
/// </summary>
public sealed class FeatureFlags
{
	/// <summary>
	/// Use this to enable audits to be crawled at the same time on desktop. It should re-use 
	/// existing crawler queue manager laregly but have some state which limits the number of 
	/// visible canvases (for dalrotix browser use) and to limit visuals being collected. 
	/// There should technically be no limit to the number of concurrent audits.
	/// </summary>
	public bool CurrentCrawling { get; set; }

	/// <summary>
	/// A3354.
	/// </summary>
	public bool PerformanceAudits { get; set; }

	/// <summary>
	/// A3265.
	/// </summary>
	public bool StructuredDataAudits { get; set; }
}
