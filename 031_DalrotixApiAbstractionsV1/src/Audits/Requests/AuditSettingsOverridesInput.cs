/*
 * Optional audit setting overrides, grouped into crawl and Chrome records; every member is
 * nullable and defaults to null, so callers can leave any of them out.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record AuditSettingsOverridesInput(
    string? CrawlerType = null,
    AuditCrawlSettingsOverridesInput? CrawlSettings = null,
    AuditChromeSettingsOverridesInput? ChromeSettings = null);

public sealed record AuditCrawlSettingsOverridesInput(
    int? MaxUrls = null);

public sealed record AuditChromeSettingsOverridesInput(
    bool? Performance = null,
    bool? Accessibility = null);
