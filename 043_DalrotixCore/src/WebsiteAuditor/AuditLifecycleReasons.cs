namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Shared marker strings used to persist a stable audit lifecycle reason that
/// can be detected without parsing language.
/// </summary>
public static class AuditLifecycleReasons
{
    /// <summary>
    /// Stored reasons are matched on this substring, case-insensitive. Both messages below contain
    /// it, and any new rate-limit message must contain it too.
    /// </summary>
    public const string RateLimitMarker = "rate limit";

    public const string RateLimitPaused =
        "Audit paused — rate limit. Dalrotix paused this audit after repeated HTTP 429 (rate limit) " +
        "responses from the website. Pending URLs have been preserved; resume the audit when the " +
        "website is ready to be crawled again.";

    public const string RateLimitFinishedEarly =
        "Crawling finished early due to rate limiting. Some URLs were not audited.";

    /// <summary>
    /// Null or empty reasons return false.
    /// </summary>
    public static bool IsRateLimitReason(string? reason)
        => !string.IsNullOrEmpty(reason) && reason.Contains(RateLimitMarker, StringComparison.OrdinalIgnoreCase);
}
