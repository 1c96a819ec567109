/*
 * Tracks the progress state of each audit phase plus the set of report-building stage names
 * already completed; stages are recorded by name and later queried by name.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditProgress
{
    public WebsiteAuditProgressState Crawl { get; set; }
    public WebsiteAuditProgressState ParsedXmlSitemaps { get; set; }
    public WebsiteAuditProgressState XmlSitemaps { get; set; }
    public WebsiteAuditProgressState MobileRendering { get; set; }

    public WebsiteAuditProgressState GoogleAnalytics { get; set; }
    public WebsiteAuditProgressState GoogleSearchConsole { get; set; }
    public WebsiteAuditProgressState UrlInspection { get; set; }
    public WebsiteAuditProgressState ChromeUxReport { get; set; }
    public WebsiteAuditProgressState UrlList { get; set; }
    public WebsiteAuditProgressState BuildingReports { get; set; }
    public WebsiteAuditProgressState BuildingExports { get; set; }
    public WebsiteAuditProgressState ExportingToSheets { get; set; }
    public WebsiteAuditProgressState BuildingS3Exports { get; set; }

    public List<string> BuildingReportStage { get; set; }


    /// <summary>
    /// Starting with an empty list lets AddBuildingReportProgressStage and HasCompletedStage run
    /// without a null check.
    /// </summary>
    public WebsiteAuditProgress()
    {
        BuildingReportStage = [];
    }

    public void AddBuildingReportProgressStage(string stage)
    {
        // Duplicate names are ignored, so the list holds each stage name once; lookups are linear
        // in the number of stages.
        if (!BuildingReportStage.Contains(stage))
        {
            BuildingReportStage.Add(stage);
        }
    }

    public bool HasCompletedStage(string stage)
    {
        return BuildingReportStage.Contains(stage);
    }

    public void ResetStates()
    {
        // A new list replaces the old one, so a reference taken earlier to BuildingReportStage
        // keeps its old entries.
        BuildingReportStage = [];
        BuildingExports = ExportingToSheets = BuildingS3Exports = BuildingReports = Crawl
            = GoogleAnalytics = GoogleSearchConsole = UrlInspection = MobileRendering
                = UrlList = XmlSitemaps = WebsiteAuditProgressState.NotStarted;
    }
}
