/*
 * Works as the write side of the project settings API, paired with ProjectSettingsMapper as the
 * read side. Apply handles the two top-level enum values and the subdomain mode itself. It passes
 * each nested section to its own helper. Each helper returns at once when its section is null and
 * writes only the leaves that have values. Every leaf targets a different settings property, so
 * the order of the calls does not change the result. Enum-like strings are converted through
 * SettingsValueMaps, and URL rule lists are stored as one newline-joined string.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Projects.Mappers;

// Applies a PATCH (partial) settings delta onto the project's LIVE WebsiteAuditCrawlSettings:
// only non-null fields touch the live entity, so untouched leaves keep their current value.
// A pure in-place mutation: no HTTP types, no I/O.
public static class ProjectSettingsApplier
{
    /// <summary>
    /// The input must be non-null, because its properties are read straight away. Numbers and flags
    /// are copied as given, with no range check in this method, so a sent MaxUrls of 0 is stored as
    /// 0.
    /// </summary>
    public static void Apply(this WebsiteAuditCrawlSettings settings, ProjectSettingsInput input)
    {
        // A null AuditType means "not sent", so the stored value stays. Any non-null string is
        // handed to SettingsValueMaps for conversion.
        if (input.AuditType is not null)
        {
            settings.AuditType = SettingsValueMaps.AuditTypeFromApi(input.AuditType);
        }

        if (input.CrawlerType is not null)
        {
            settings.CrawlerType = SettingsValueMaps.CrawlerTypeFromApi(input.CrawlerType);
        }

        // Each section helper accepts a null section, so a request that sends only "analysis"
        // leaves crawl settings, sources, robots, filtering and Chrome settings untouched.
        ApplyCrawlSettings(settings, input.CrawlSettings);
        ApplyCrawlSources(settings, input.CrawlSources);
        ApplyAnalysis(settings, input.Analysis);
        ApplyRobots(settings, input.Robots);
        ApplyUrlFiltering(settings, input.UrlFiltering);

        // The null-conditional check covers both cases: a missing Subdomains object and a present
        // object whose Mode is null both leave SubdomainConfiguration as it is.
        if (input.Subdomains?.Mode != null)
        {
            settings.SubdomainConfiguration = SettingsValueMaps.SubdomainModeFromApi(input.Subdomains.Mode);
        }

        ApplyChromeSettings(settings, input.ChromeSettings);
    }

    /// <summary>
    /// This maps the request names to the entity's property names, for example MaxUrls to
    /// MaximumPagesToCrawl and CrawlSpeed to MaximumNumberUrlsPerSecond. ProjectSettingsMapper
    /// reads the same properties back in CrawlSettingsResponse order.
    /// </summary>
    private static void ApplyCrawlSettings(WebsiteAuditCrawlSettings settings, CrawlSettingsInput input)
    {
        if (input == null)
        {
            return;
        }

        if (input.MaxUrls.HasValue)
        {
            settings.MaximumPagesToCrawl = input.MaxUrls.Value;
        }

        if (input.MaxCrawlDepth.HasValue)
        {
            settings.MaximumCrawlDepth = input.MaxCrawlDepth.Value;
        }

        if (input.MaxPagesPerDepth.HasValue)
        {
            settings.SampleCrawlMaximumPagesPerDepth = input.MaxPagesPerDepth.Value;
        }

        if (input.CrawlSpeed.HasValue)
        {
            settings.MaximumNumberUrlsPerSecond = input.CrawlSpeed.Value;
        }

        if (input.CrawlOutsideStartDirectory.HasValue)
        {
            settings.CrawlPagesOutsideOfDirectory = input.CrawlOutsideStartDirectory.Value;
        }

        if (input.CrawlUrlParameters.HasValue)
        {
            settings.CrawlParameters = input.CrawlUrlParameters.Value;
        }

        if (input.EnableCookies.HasValue)
        {
            settings.RequiresCookies = input.EnableCookies.Value;
        }

        // Only null is skipped here. An empty string is written, so a client can set
        // AcceptLanguage to empty but cannot clear it to null.
        if (input.AcceptLanguage != null)
        {
            settings.AcceptLanguage = input.AcceptLanguage;
        }

        if (input.HttpTimeoutSeconds.HasValue)
        {
            // The seconds value is copied unchanged into HttpResponseTimeout, with no unit
            // conversion in this method.
            settings.HttpResponseTimeout = input.HttpTimeoutSeconds.Value;
        }

        if (input.MaxRedirects.HasValue)
        {
            settings.RedirectsToFollow = input.MaxRedirects.Value;
        }
    }

    /// <summary>
    /// This covers the three crawl sources. Each one is a separate flag, so turning one off does
    /// not affect the others.
    /// </summary>
    private static void ApplyCrawlSources(WebsiteAuditCrawlSettings settings, CrawlSourcesInput input)
    {
        if (input == null)
        {
            return;
        }

        if (input.CrawlWebsite.HasValue)
        {
            settings.CrawlWebsite = input.CrawlWebsite.Value;
        }

        if (input.CrawlSitemaps.HasValue)
        {
            settings.CrawlSitemaps = input.CrawlSitemaps.Value;
        }

        if (input.CrawlUrlList.HasValue)
        {
            settings.CrawlUrlList = input.CrawlUrlList.Value;
        }
    }

    /// <summary>
    /// Some request names differ from the property names they set: StructuredData sets DoSchema,
    /// and SpellChecker sets SpellChecker without the Do prefix.
    /// </summary>
    private static void ApplyAnalysis(WebsiteAuditCrawlSettings settings, AnalysisInput input)
    {
        if (input == null)
        {
            return;
        }

        if (input.Seo.HasValue)
        {
            settings.DoSeoAudit = input.Seo.Value;
        }

        if (input.DuplicateContent.HasValue)
        {
            settings.DoDuplicateContent = input.DuplicateContent.Value;
        }

        if (input.NearDuplicateContent.HasValue)
        {
            settings.DoNearDuplicateContent = input.NearDuplicateContent.Value;
        }

        if (input.Readability.HasValue)
        {
            settings.DoReadability = input.Readability.Value;
        }

        if (input.LinkAnalysis.HasValue)
        {
            settings.DoLinkAnalysis = input.LinkAnalysis.Value;
        }

        if (input.ExternalUrls.HasValue)
        {
            settings.DoExternalUrls = input.ExternalUrls.Value;
        }

        if (input.Resources.HasValue)
        {
            settings.DoResourceAnalysis = input.Resources.Value;
        }

        if (input.Security.HasValue)
        {
            settings.DoSecurity = input.Security.Value;
        }

        if (input.International.HasValue)
        {
            settings.DoInternationalAnalysis = input.International.Value;
        }

        if (input.StructuredData.HasValue)
        {
            settings.DoSchema = input.StructuredData.Value;
        }

        if (input.Technologies.HasValue)
        {
            settings.DoTechnologies = input.Technologies.Value;
        }

        if (input.SpellChecker.HasValue)
        {
            settings.SpellChecker = input.SpellChecker.Value;
        }
    }

    /// <summary>
    /// The robots and nofollow flags are written independently; this method does not enforce any
    /// combination of them.
    /// </summary>
    private static void ApplyRobots(WebsiteAuditCrawlSettings settings, RobotsInput input)
    {
        if (input == null)
        {
            return;
        }

        if (input.RespectRobotsDirectives.HasValue)
        {
            settings.RespectRobotsDirectives = input.RespectRobotsDirectives.Value;
        }

        if (input.CrawlDisallowedUrls.HasValue)
        {
            settings.DoCrawlDisallowedUrls = input.CrawlDisallowedUrls.Value;
        }

        if (input.FollowInternalNofollow.HasValue)
        {
            settings.DoFollowInternalNofollowUrls = input.FollowInternalNofollow.Value;
        }

        if (input.FollowExternalNofollow.HasValue)
        {
            settings.DoFollowExternalNofollowUrls = input.FollowExternalNofollow.Value;
        }

        if (input.IgnoreNoindex.HasValue)
        {
            settings.IgnoreNoindex = input.IgnoreNoindex.Value;
        }

        if (input.StagingSite.HasValue)
        {
            settings.StagingSite = input.StagingSite.Value;
        }
    }

    /// <summary>
    /// A non-null empty list is still written. String.Join of no items gives "", which clears that
    /// rule list, while a null list keeps the stored rules.
    /// </summary>
    private static void ApplyUrlFiltering(WebsiteAuditCrawlSettings settings, UrlFilteringInput input)
    {
        if (input == null)
        {
            return;
        }

        // ProjectSettingsMapper splits the three multi-line URL-rule strings on '\n' on read;
        // joining with '\n' writes them back, and a leaf only writes when the client sent it.
        if (input.ExcludedUrlPaths != null)
        {
            settings.ExcludedUrlList = JoinLines(input.ExcludedUrlPaths);
        }

        if (input.IncludedUrlPaths != null)
        {
            settings.IncludeUrlList = JoinLines(input.IncludedUrlPaths);
        }

        if (input.SeedUrls != null)
        {
            settings.SeedUrlList = JoinLines(input.SeedUrls);
        }
    }

    /// <summary>
    /// Performance sets DoFrontend; the other flags map to their Do-prefixed names one for one.
    /// </summary>
    private static void ApplyChromeSettings(WebsiteAuditCrawlSettings settings, ChromeSettingsInput input)
    {
        if (input == null)
        {
            return;
        }

        if (input.WaitUntil != null)
        {
            // WaitUntil is a string converted by SettingsValueMaps, in the same way as AuditType
            // and CrawlerType.
            settings.WaitUntilNavigation = SettingsValueMaps.WaitUntilFromApi(input.WaitUntil);
        }

        if (input.LoadTimeoutSeconds.HasValue)
        {
            settings.ChromeLoadTimeout = input.LoadTimeoutSeconds.Value;
        }

        if (input.Performance.HasValue)
        {
            settings.DoFrontend = input.Performance.Value;
        }

        if (input.Accessibility.HasValue)
        {
            settings.DoAccessibility = input.Accessibility.Value;
        }

        if (input.ResponseVsRender.HasValue)
        {
            settings.DoResponseVsRender = input.ResponseVsRender.Value;
        }

        if (input.Amp.HasValue)
        {
            settings.DoAmpAnalysis = input.Amp.Value;
        }
    }

    /// <summary>
    /// Example: ["/a", "", " /b "] becomes "/a\n\n /b ". On read, SplitLines drops the empty entry
    /// and trims, which gives ["/a", "/b"], so a round trip does not keep blank or padded entries.
    /// </summary>
    private static string JoinLines(IReadOnlyList<string> values)
    {
        return String.Join('\n', values);
    }
}
