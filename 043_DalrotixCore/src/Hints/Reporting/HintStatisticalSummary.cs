namespace Dalrotix.Core.Hints.Reporting;

/// <summary>
/// Complete statistical breakdown of all triggered hints for a rerun crawl.
/// </summary>
public sealed class HintStatisticalSummary
{
	/// <summary>
	/// Current crawl total URLs with hints
	/// </summary>
	public int TotalCurrentUrls { get; set; }

	/// <summary>
	/// Previous crawl total URLs with hints
	/// </summary>
	public int TotalPreviousUrls { get; set; }

	/// <summary>
	/// Total net change in URLs affected
	/// </summary>
	public int TotalNetChange { get; set; }

	/// <summary>
	/// Total percentage change in URLs affected
	/// </summary>
	public decimal PercentageChange { get; set; }

	/// <summary>
	/// Total URLs that remained unchanged
	/// </summary>
	public int TotalRemained { get; set; }

	/// <summary>
	/// Total URLs that newly triggered this hint
	/// </summary>
	public int TotalAdded { get; set; }

	/// <summary>
	/// Total URLs that are new in the current crawl
	/// </summary>
	public int TotalNew { get; set; }

	/// <summary>
	/// Total URLs that loss this hint
	/// </summary>
	public int TotalRemoved { get; set; }

	/// <summary>
	/// Total URLs that missing from current crawl
	/// </summary>
	public int TotalMissing { get; set; }

	/// <summary>
	/// Total count of hint affectedd
	/// </summary>
	public int TotalHintsAffected { get; set; }

	/// <summary>
	/// Critical impact hints count
	/// </summary>
	public int CriticalHintsCount { get; set; }

	/// <summary>
	/// High impact hints count
	/// </summary>
	public int HighHintsCount { get; set; }

	/// <summary>
	/// Medium impact hints count
	/// </summary>
	public int MediumHintsCount { get; set; }

	/// <summary>
	/// Low impact hints count
	/// </summary>
	public int LowHintsCount { get; set; }

	/// <summary>
	/// Issue category hints count
	/// </summary>
	public int IssueHintsCount { get; set; }

	/// <summary>
	/// Opportunity category hints count
	/// </summary>
	public int OpportunityHintsCount { get; set; }

	/// <summary>
	/// Potential issue category hints count
	/// </summary>
	public int PotentialIssueHintsCount { get; set; }

	/// <summary>
	/// Insight category hints count
	/// </summary>
	public int InsightHintsCount { get; set; }

	/// <summary>
	/// Diagnostic category hints count
	/// </summary>
	public int DiagnosticHintsCount { get; set; }
}
