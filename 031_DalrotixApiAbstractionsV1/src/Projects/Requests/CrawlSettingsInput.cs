/*
 * Carries optional crawl limits and HTTP behaviour for a project; every field is nullable, so
 * callers may omit any of them.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record CrawlSettingsInput(
    int? MaxUrls,
    int? MaxCrawlDepth,
    int? MaxPagesPerDepth,
    int? CrawlSpeed,
    bool? CrawlOutsideStartDirectory,
    bool? CrawlUrlParameters,
    bool? EnableCookies,
    string? AcceptLanguage,
    int? HttpTimeoutSeconds,
    int? MaxRedirects);
