using System.Text.RegularExpressions;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

/// <summary>
/// Inspects PuppeteerSharp navigation exceptions to extract the Chrome network error
/// code (e.g. <c>net::ERR_CONNECTION_RESET</c>) and classify the error as a transient
/// connection reset that may be worth retrying.
/// </summary>
internal static class ChromeNavigationErrorClassifier
{
    /// <summary>
    /// Compiled once and shared; it matches the first code of the form net::ERR_ followed by
    /// capitals, digits or underscores.
    /// </summary>
    private static readonly Regex ErrorCodePattern = new(
        @"net::ERR_[A-Z0-9_]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Codes that indicate the target dropped the connection mid-handshake or
    // mid-response. These commonly occur with CDN / bot-protected sites under
    // concurrent load and disappear on retry (same IP, same request).
    private static readonly HashSet<string> ConnectionResetCodes = new(StringComparer.Ordinal)
    {
        "net::ERR_CONNECTION_RESET",
        "net::ERR_CONNECTION_CLOSED",
        "net::ERR_CONNECTION_ABORTED",
        "net::ERR_EMPTY_RESPONSE",
        "net::ERR_HTTP2_PROTOCOL_ERROR",
        "net::ERR_HTTP2_SERVER_REFUSED_STREAM",
        "net::ERR_QUIC_PROTOCOL_ERROR"
    };

    /// <summary>
    /// Checks the message first, then only the direct inner exception; deeper nesting is not
    /// searched. Returns null when neither matches.
    /// </summary>
    internal static string? ExtractErrorCode(Exception? exception)
    {
        if (exception is null)
        {
            return null;
        }

        var match = ErrorCodePattern.Match(exception.Message);
        if (match.Success)
        {
            return match.Value;
        }

        // Some Puppeteer wrappers surface the original error as the inner exception.
        if (exception.InnerException is not null)
        {
            match = ErrorCodePattern.Match(exception.InnerException.Message);
            if (match.Success)
            {
                return match.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Ordinal, exact match against the set, so a code in another case or with extra text counts as
    /// not a reset.
    /// </summary>
    internal static bool IsConnectionReset(string? errorCode)
    {
        return errorCode is not null && ConnectionResetCodes.Contains(errorCode);
    }
}
