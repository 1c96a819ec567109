/*
 * Bundles every settings group of a project into one immutable record, with audit and crawler
 * types kept as unchecked strings.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record ProjectSettingsInput(
    string AuditType,
    string CrawlerType,
    CrawlSettingsInput CrawlSettings,
    CrawlSourcesInput CrawlSources,
    AnalysisInput Analysis,
    RobotsInput Robots,
    UrlFilteringInput UrlFiltering,
    SubdomainsInput Subdomains,
    ChromeSettingsInput ChromeSettings
);
