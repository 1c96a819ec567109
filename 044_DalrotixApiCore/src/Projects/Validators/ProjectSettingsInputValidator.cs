/*
 * Validates optional project settings. Each enum-like string field, when present, must be one of a
 * fixed set of values. Cross-field rules tie chrome settings and crawl limits to the crawler and
 * audit type. Each seed URL is passed to SsrfUrlValidator.IsAllowed. Omitted fields skip their own
 * checks, and the cross-field and SSRF failures carry error codes.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class ProjectSettingsInputValidator : AbstractValidator<ProjectSettingsInput>
{
    /// <summary>
    /// Membership checks against these arrays use the default string comparer, so matching is
    /// case-sensitive: "Sample" is rejected where "sample" passes.
    /// </summary>
    private static readonly string[] AuditTypes = ["standard", "sample", "data", "extraction"];
    private static readonly string[] CrawlerTypes = ["html", "chrome"];
    private static readonly string[] SubdomainModes = ["none", "check_status", "audit", "exclude"];
    private static readonly string[] WaitUntilValues =
    [
        "load",
        "dom_content_loaded",
        "network_idle_0",
        "network_idle_2",
        "interactive_time",
    ];

    public ProjectSettingsInputValidator()
    {
        // Each When block runs its rule only when the field and any parent object in its path are
        // non-null, so an omitted setting never fails an allowed-values check.
        When(
            x => x.AuditType is not null,
            () =>
            {
                RuleFor(x => x.AuditType!)
                    .Must(value => AuditTypes.Contains(value!))
                    .WithMessage("audit_type must be one of: standard, sample, data, extraction.");
            });

        When(
            x => x.CrawlerType is not null,
            () =>
            {
                RuleFor(x => x.CrawlerType!)
                    .Must(value => CrawlerTypes.Contains(value!))
                    .WithMessage("crawler_type must be one of: html, chrome.");
            });

        When(
            x => x.Subdomains?.Mode is not null,
            () =>
            {
                RuleFor(x => x.Subdomains!.Mode!)
                    .Must(value => SubdomainModes.Contains(value!))
                    .WithMessage(
                        "subdomains.mode must be one of: none, check_status, audit, exclude.");
            });

        When(
            x => x.ChromeSettings?.WaitUntil is not null,
            () =>
            {
                RuleFor(x => x.ChromeSettings!.WaitUntil!)
                    .Must(value => WaitUntilValues.Contains(value!))
                    .WithMessage(
                        "chrome_settings.wait_until must be one of: load, dom_content_loaded, "
                        + "network_idle_0, network_idle_2, interactive_time.");
            });

        // Any chrome_settings object fails unless crawler_type is exactly "chrome", and that
        // includes the case where crawler_type is omitted.
        RuleFor(request => request.ChromeSettings)
            .Must((request, chrome) => chrome is null || request.CrawlerType == "chrome")
            .WithMessage("chrome_settings is only valid when crawler_type is \"chrome\".")
            .WithErrorCode("invalid_for_crawler_type");

        // max_pages_per_depth needs audit_type "sample", so an omitted audit_type fails here. The
        // max_urls rule below accepts an omitted audit_type.
        RuleFor(request => request.CrawlSettings)
            .Must((request, crawl) => crawl?.MaxPagesPerDepth is null
                || request.AuditType == "sample")
            .WithMessage(
                "crawl_settings.max_pages_per_depth is only valid when audit_type is "
                + "\"sample\".")
            .WithErrorCode("invalid_for_audit_type");

        RuleFor(request => request.CrawlSettings)
            .Must(
                (request, crawl) =>
                    crawl?.MaxUrls is null
                    || request.AuditType is null
                    || request.AuditType == "standard")
            .WithMessage(
                "crawl_settings.max_urls is only valid when audit_type is \"standard\".")
            .WithErrorCode("invalid_for_audit_type");

        // Each seed URL entry is checked separately, and IsAllowed may do a DNS lookup for each
        // hostname, so validation time grows with the list. A null or blank entry fails.
        When(
            x => x.UrlFiltering?.SeedUrls is not null,
            () =>
            {
                RuleForEach(x => x.UrlFiltering!.SeedUrls!)
                    .Must(SsrfUrlValidator.IsAllowed)
                    .WithMessage(
                        "seed_urls entries must be valid http or https URLs that do not resolve to "
                        + "a private, reserved, or blocked address.")
                    .WithErrorCode("ssrf_blocked");
            });
    }
}
