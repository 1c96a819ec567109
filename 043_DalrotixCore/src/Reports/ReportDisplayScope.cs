/*
 * Lists how much of a report is displayed: None, Filters or All.
 */
namespace Dalrotix.Core.Reports
{
    public enum ReportDisplayScope
    {
        None,
        Filters,
        All
    }
}
