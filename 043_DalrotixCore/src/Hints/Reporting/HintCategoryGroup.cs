using System.Collections.Generic;

namespace Dalrotix.Core.Hints.Reporting;

/// <summary>
/// Represents a grouping of related hints by category for reporting.
/// </summary>
public sealed class HintCategoryGroup
{
	/// <summary>
	/// Category name (e.g., "Links", "Images", "Content", etc.)
	/// </summary>
	public string CategoryName { get; set; }

	/// <summary>
	/// Count of hints in this category
	/// </summary>
	public int HintCount { get; set; }

	/// <summary>
	/// Total URLs affected by current crawl
	/// </summary>
	public int TotalCurrentUrls { get; set; }

	/// <summary>
	/// Total URLs affected by previous crawl
	/// </summary>
	public int TotalPreviousUrls { get; set; }

	/// <summary>
	/// Net change in URLs affected
	/// </summary>
	public int NetChange { get; set; }

	/// <summary>
	/// Percentage change in URLs affected
	/// </summary>
	public decimal PercentageChange { get; set; }

	/// <summary>
	/// Detailed hint information in this category
	/// </summary>
	public List<EnrichedHintAggregate> Hints { get; set; }
}
