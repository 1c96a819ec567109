/*
 * Builds the read-side view of the live WebsiteAuditCrawlSettings, grouping flat entity properties
 * into nested response sections that mirror the input shape ProjectSettingsApplier accepts. Enum
 * values are converted through SettingsValueMaps.ToApi. The three newline-joined URL rule strings
 * are split back into lists.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Projects.Mappers;

public static class ProjectSettingsMapper
{
    public static ProjectSettingsResponse ToResponse(this WebsiteAuditCrawlSettings settings)
    {
        // The argument order must match each response record's constructor, because the arguments
        // are positional. Swapping two bools of the same type, such as DoSeoAudit and
        // DoDuplicateContent, would still compile but would report the wrong flags.
        return new ProjectSettingsResponse(
            SettingsValueMaps.ToApi(settings.AuditType),
            SettingsValueMaps.ToApi(settings.CrawlerType),
            new CrawlSettingsResponse(
                settings.MaximumPagesToCrawl,
                settings.MaximumCrawlDepth,
                settings.SampleCrawlMaximumPagesPerDepth,
                settings.MaximumNumberUrlsPerSecond,
                settings.CrawlPagesOutsideOfDirectory,
                settings.CrawlParameters,
                settings.RequiresCookies,
                settings.AcceptLanguage,
                settings.HttpResponseTimeout,
                settings.RedirectsToFollow),
            new CrawlSourcesResponse(
                settings.CrawlWebsite,
                settings.CrawlSitemaps,
                settings.CrawlUrlList),
            new AnalysisResponse(
                settings.DoSeoAudit,
                settings.DoDuplicateContent,
                settings.DoNearDuplicateContent,
                settings.DoReadability,
                settings.DoLinkAnalysis,
                settings.DoExternalUrls,
                settings.DoResourceAnalysis,
                settings.DoSecurity,
                settings.DoInternationalAnalysis,
                settings.DoSchema,
                settings.DoTechnologies,
                settings.SpellChecker),
            new RobotsResponse(
                settings.RespectRobotsDirectives,
                settings.DoCrawlDisallowedUrls,
                settings.DoFollowInternalNofollowUrls,
                settings.DoFollowExternalNofollowUrls,
                settings.IgnoreNoindex,
                settings.StagingSite),
            new UrlFilteringResponse(
                SplitLines(settings.ExcludedUrlList),
                SplitLines(settings.IncludeUrlList),
                SplitLines(settings.SeedUrlList)),
            new SubdomainsResponse(SettingsValueMaps.ToApi(settings.SubdomainConfiguration)),
            new ChromeSettingsResponse(
                SettingsValueMaps.ToApi(settings.WaitUntilNavigation),
                settings.ChromeLoadTimeout,
                settings.DoFrontend,
                settings.DoAccessibility,
                settings.DoResponseVsRender,
                settings.DoAmpAnalysis));
    }

    /// <summary>
    /// A null, empty or whitespace-only value gives an empty array, never null. Otherwise the value
    /// is split on '\n', each entry is trimmed, and empty entries are dropped. For example,
    /// "/a\r\n\n /b" becomes ["/a", "/b"], because Trim also removes the '\r'.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string value)
    {
        return String.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
