
/*
 * Names the field to sort by and the SortOperator to apply.
 */
namespace Dalrotix.WebsiteAuditor.Reporting;

public sealed class Sort
{
    public string Field { get; set; }

    public SortOperator Operator { get; set; }
}
