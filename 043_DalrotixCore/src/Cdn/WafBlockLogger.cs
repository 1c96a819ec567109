using System.Net;

namespace Dalrotix.Core.Cdn;

// Centralised WAF/CDN block snapshot logging, so that every caller that sees a
// 403/429 produces the same log shape.
internal static class WafBlockLogger
{
    /// <summary>
    /// Only 403 and 429 count as blocks. A null status never logs.
    /// </summary>
    public static bool ShouldLog(HttpStatusCode? statusCode) =>
        statusCode == HttpStatusCode.Forbidden || statusCode == HttpStatusCode.TooManyRequests;

    public static void LogIfBlocked(
        Serilog.ILogger logger,
        HttpStatusCode? statusCode,
        string? url,
        System.Collections.Generic.IDictionary<string, string>? responseHeaders,
        Func<System.Collections.Generic.IDictionary<string, string>, WafHeaderSnapshot>? snapshotFactory = null)
    {
        if (!ShouldLog(statusCode))
        {
            return;
        }

        // A null URL is logged as an empty string, so the template arguments are never null.
        var safeUrl = url ?? string.Empty;
        try
        {
            // WAF diagnostic header set + WAF cookie names
            // (datadome, visid_incap_*, TS*, …). Snapshotting up-front means
            // the log line carries the rejection reason AND the identity
            // the WAF used to fingerprint the visitor.
            var snapshot = (snapshotFactory ?? WafHeaderSnapshot.Capture).Invoke(responseHeaders!);
            // UTC time plus the local offset lets log lines from hosts in different time zones be
            // lined up.
            var timestamp = DateTime.UtcNow;
            var timezoneOffset = TimeZoneInfo.Local.GetUtcOffset(timestamp);
            logger.Warning(
                "WAF block — {TimestampUtc:O} (offset {TimezoneOffset}) {StatusCode} {Url} provider={Provider} headers={WafHeaders} cookies={WafCookieNames}",
                timestamp,
                timezoneOffset,
                (int)statusCode!.Value,
                safeUrl,
                string.IsNullOrEmpty(snapshot.ProviderDisplay) ? "Unknown" : snapshot.ProviderDisplay,
                snapshot.DiagnosticHeaders,
                snapshot.CookieNames);
        }
        catch (Exception ex)
        {
            // Any failure in the snapshot factory or the formatting is reduced to a warning, so
            // diagnostics never break the crawl path.
            logger.Warning(ex, "Failed to capture WAF block diagnostics for {Url}", safeUrl);
        }
    }
}
