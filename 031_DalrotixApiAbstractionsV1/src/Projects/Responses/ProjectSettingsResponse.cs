namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Complete project settings/configuration.
/// </summary>
public sealed record ProjectSettingsResponse(
    string AuditType,
    string CrawlerType,
    CrawlSettingsResponse CrawlSettings,
    CrawlSourcesResponse CrawlSources,
    AnalysisResponse Analysis,
    RobotsResponse Robots,
    UrlFilteringResponse UrlFiltering,
    SubdomainsResponse Subdomains,
    ChromeSettingsResponse ChromeSettings);
