using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Applies audit settings overrides from an <see cref="AuditSettingsOverridesInput"/> onto a
/// <see cref="WebsiteAuditCrawlSettings"/> instance.
/// Null fields in the overrides are ignored; only supplied values override existing settings.
/// </summary>
public static class AuditSettingsOverridesApplier
{
    public static void Apply(WebsiteAuditCrawlSettings settings, AuditSettingsOverridesInput? overrides)
    {
        if (overrides is null)
            return;

        // Only the exact lowercase strings "chrome" and "html" map to a crawler type; any other
        // value, including "Chrome", is ignored and leaves the existing setting unchanged.
        var crawlerType = ToCrawlerType(overrides.CrawlerType);
        if (crawlerType.HasValue)
            settings.CrawlerType = crawlerType.Value;

        // Each override is applied only when its value is present, so a partial input changes just
        // the fields it names.
        if (overrides.CrawlSettings?.MaxUrls is { } maxUrls)
            settings.MaximumPagesToCrawl = maxUrls;

        if (overrides.ChromeSettings?.Performance is { } performance)
            settings.DoFrontend = performance;

        if (overrides.ChromeSettings?.Accessibility is { } accessibility)
            settings.DoAccessibility = accessibility;
    }

    private static CrawlerType? ToCrawlerType(string? value) => value switch
    {
        "chrome" => CrawlerType.Browser,
        "html" => CrawlerType.Bot,
        _ => null,
    };
}
