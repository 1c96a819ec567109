/*
 * Names one field to sort on and its direction. Operator defaults to Asc.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

public sealed class Sort
{
	public string Field { get; set; }

	public SortOperator Operator { get; set; }
}
