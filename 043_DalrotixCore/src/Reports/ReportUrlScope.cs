/*
 * Lists which URLs a report covers: All, Internal, External or Resource.
 */
namespace Dalrotix.Core.Reports
{
    public enum ReportUrlScope
    {
        All,
        Internal,
        External,
        Resource
    }
}
