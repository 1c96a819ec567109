using System.Collections.Frozen;

namespace Dalrotix.Core.Cdn;

// Subset of HTTP response headers worth recording when a WAF / CDN blocks a request.
// The full response header set (and the inline HTML body) contains arbitrary site
// content and is too noisy to snapshot — restricting to known diagnostic names keeps
// the snapshot small.
public sealed record WafHeaderSnapshot(
    CdnWafProvider Provider,
    string ProviderDisplay,
    IReadOnlyDictionary<string, string> DiagnosticHeaders,
    IReadOnlyList<string> CookieNames)
{
    /// <summary>
    /// Shared instance for null or empty input. Callers should not mutate it, since the dictionary
    /// is exposed as read-only but is a real Dictionary.
    /// </summary>
    public static readonly WafHeaderSnapshot Empty = new(
        CdnWafProvider.None,
        string.Empty,
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        Array.Empty<string>());

    // Allowlist of response header names that the WAF / CDN uses to identify itself or
    // the rejection reason. We don't record arbitrary headers in case the response
    // carries something we shouldn't leak into the log.
    private static readonly FrozenSet<string> HeaderAllowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cf-ray", "cf-cache-status", "cf-mitigated",
        "x-amz-cf-id", "x-amz-cf-pop", "x-amzn-requestid", "x-amzn-trace-id",
        "x-akamai-transformed", "x-akamai-request-id", "x-akamai-edgescape", "akamai-origin-hop",
        "x-iinfo",
        "x-cdn", "x-served-by", "x-cache", "x-cache-hits",
        "x-fastly-request-id", "fastly-debug-digest",
        "x-sucuri-id", "x-sucuri-cache",
        "x-datadome", "x-dd-bot", "x-dd-debug",
        "x-azure-ref", "x-azure-fdid",
        "x-nws-log-uuid",
        "zen-host", "x-zen-fury",
        "x-hw",
        "x-vercel-id",
        "x-nf-request-id",
        "server",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    // Prefix-matched headers: many nimbus-* headers, multiple x-wallarm-* headers
    private static readonly (string Prefix, StringComparison Comparison)[] HeaderPrefixAllowlist =
    {
        ("nimbus-", StringComparison.OrdinalIgnoreCase),
        ("x-wallarm-", StringComparison.OrdinalIgnoreCase),
    };

    // Primary reference IDs that WAF/CDN vendors issue per request. These are
    // what users/admins quote when investigating a block. Kept as a smaller
    // allowlist than the diagnostic one so callers can surface
    // "the request IDs the WAF reported" without exposing every
    // misc header that ships with a 403 (server, cache status, etc.).
    private static readonly FrozenSet<string> RequestIdHeaderAllowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cf-ray",
        "x-amz-cf-id",
        "x-fastly-request-id",
        "x-akamai-request-id",
        "x-azure-ref",
        "x-vercel-id",
        "x-iinfo",
        "x-sucuri-id",
        "x-datadome",
        "x-nf-request-id",
        "x-zen-fury",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The whole Set-Cookie value is diverted away from the header allowlist, so cookie values
    /// never reach DiagnosticHeaders; only matched cookie names do. Provider detection still sees
    /// every header.
    /// </summary>
    public static WafHeaderSnapshot Capture(IDictionary<string, string>? responseHeaders)
    {
        if (responseHeaders is null || responseHeaders.Count == 0)
        {
            return Empty;
        }

        var collected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? setCookieValue = null;

        foreach (var header in responseHeaders)
        {
            if (string.IsNullOrEmpty(header.Key))
            {
                continue;
            }

            if (string.Equals(header.Key, "set-cookie", StringComparison.OrdinalIgnoreCase))
            {
                // A single Set-Cookie entry is expected to hold all cookies newline-joined,
                // because the dictionary has one value per key.
                setCookieValue = header.Value;
                continue;
            }

            if (!IsAllowed(header.Key))
            {
                continue;
            }

            // A null value is stored as "" so the snapshot never holds null values. Duplicate keys
            // differing only by case collapse to the last one.
            collected[header.Key] = header.Value ?? string.Empty;
        }

        var cookieNames = ExtractWafCookieNames(setCookieValue);
        var provider = CdnWafDetector.Detect(responseHeaders);

        return new WafHeaderSnapshot(
            provider,
            CdnWafProviderExtensions.ToDisplayString(provider),
            collected,
            cookieNames);
    }

    // Subset of DiagnosticHeaders containing the WAF-reported request /
    // reference IDs (CF-RAY, x-amz-cf-id, x-iinfo, …).
    // Returned as a fresh dictionary so the snapshot's own collection
    // stays untouched.
    public IReadOnlyDictionary<string, string> RequestIdDiagnosticHeaders()
    {
        // Both paths return a fresh dictionary, so the caller may mutate the result without
        // touching the snapshot.
        if (DiagnosticHeaders.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var collected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in DiagnosticHeaders)
        {
            if (RequestIdHeaderAllowlist.Contains(header.Key))
            {
                collected[header.Key] = header.Value;
            }
        }
        return collected;
    }

    private static bool IsAllowed(string headerName)
    {
        if (HeaderAllowlist.Contains(headerName))
        {
            return true;
        }

        foreach (var (prefix, comparison) in HeaderPrefixAllowlist)
        {
            if (headerName.StartsWith(prefix, comparison))
            {
                return true;
            }
        }

        return false;
    }

    // Pulls the WAF cookie names out of a Set-Cookie header value (entries may be
    // newline-joined). Values are dropped because they can carry session/auth
    // material; names alone identify Datadome, Imperva, F5 BigIP, etc.
    private static IReadOnlyList<string> ExtractWafCookieNames(string? setCookieValue)
    {
        if (string.IsNullOrEmpty(setCookieValue))
        {
            return Array.Empty<string>();
        }

        List<string>? matched = null;

        foreach (var cookieName in CdnWafDetector.EnumerateCookieNames(setCookieValue))
        {
            if (!CdnWafDetector.IsWafCookieName(cookieName))
            {
                continue;
            }

            // The list is allocated lazily, so the common case of no WAF cookies allocates nothing
            // beyond the shared empty array.
            matched ??= new List<string>();
            // Deduplication is case-insensitive and keeps the first spelling seen. The linear
            // Contains is fine because the list stays small.
            if (!matched.Contains(cookieName, StringComparer.OrdinalIgnoreCase))
            {
                matched.Add(cookieName);
            }
        }

        return (IReadOnlyList<string>?)matched ?? Array.Empty<string>();
    }
}
