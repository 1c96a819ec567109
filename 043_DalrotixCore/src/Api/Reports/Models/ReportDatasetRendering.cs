namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// Renderings a report dataset supports. Flags so a dataset can advertise table-only,
/// table+chart, or pie-only without inventing a sub-discriminator value.
/// </summary>
[Flags]
public enum ReportDatasetRendering
{
	/// <summary>
	/// None must stay zero so that a dataset with no rendering matches no flag.
	/// </summary>
	None = 0,
	Table = 1 << 0,
	BarChart = 1 << 1,
	StackedBarChart = 1 << 2,
	PieChart = 1 << 3,
	/// <summary>
	/// Each member is its own bit, so Table | BarChart is 1 + 2 = 3 and decodes back to both.
	/// </summary>
	LineChart = 1 << 4,
}
