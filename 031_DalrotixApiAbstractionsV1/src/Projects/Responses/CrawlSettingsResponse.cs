/*
 * Immutable value record of crawl limits, a speed, three toggles, an AcceptLanguage string, an
 * HTTP timeout in seconds and a redirect cap.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

public sealed record CrawlSettingsResponse(
    int MaxUrls,
    int MaxCrawlDepth,
    int MaxPagesPerDepth,
    int CrawlSpeed,
    bool CrawlOutsideStartDirectory,
    bool CrawlUrlParameters,
    bool EnableCookies,
    string AcceptLanguage,
    int HttpTimeoutSeconds,
    int MaxRedirects);
