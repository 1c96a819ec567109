namespace Dalrotix.WebsiteAuditor.Reporting;

/// <summary>
/// Main group names of report columns, for [ReportColumn(..., Group = ReportColumnGroup.X)].
/// </summary>
public static class ReportColumnGroup
{
    public const string Keywords = "Keywords";

    public const string Resources = "Resources";
}
