using System.Text.RegularExpressions;

namespace Dalrotix.Monitoring.Logging.Masking;

internal static partial class FreeTextMaskingOperator
{
    /// <summary>
    /// Every masker in this class replaces only the sensitive part and keeps the surrounding text,
    /// so the log line stays readable.
    /// </summary>
    private const string Redacted = "***";

    /// <summary>
    /// Keeps group 1 (the quoted field name and opening quote) and group 2 (the closing quote), so
    /// only the value between them becomes "***".
    /// </summary>
    [GeneratedRegex(@"(The\s+'[^']{1,32}'\s*=\s*')[^']*(')", RegexOptions.IgnoreCase)]
    internal static partial Regex CookieFieldPattern();

    // A URL head (scheme + path, no '?' crossed) followed by a query string. The query
    // string is captured up to whitespace, a fragment or a quote/bracket, and trailing
    // punctuation is left out. NonBacktracking: adversarial input has no quadratic path.
    [GeneratedRegex(@"\b(https?://[^\s?#'""<>()]+\?)([^\s#'""<>()]*[^\s#'""<>().,;:!?])",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    internal static partial Regex UrlQueryPattern();

    // One name=value pair inside a query string. The name can't cross an '&' or '=' (so a
    // run of pairs can't merge); the value runs to the next '&'.
    [GeneratedRegex(@"(?<name>[^&=]+)=(?<value>[^&]*)")]
    internal static partial Regex QueryPairPattern();

    // OS user-profile paths whose final segment names the account — a real username, which
    // is personal information in file paths and stack traces. Anchored to a whole user-profile
    // prefix (the `Users`/`home`/`Documents and Settings` left-edge) so `Lib/Users/<x>`,
    // `config/home/<y>` and service-layout paths are never touched; only the account name is
    // redacted, the prefix is kept so the path stays diagnostically useful.
    [GeneratedRegex(
        @"(?<prefix>(?:\b[A-Za-z]:[\\/]|(?<![\w.\-])/)(?:Users|home|Documents and Settings)[\\/])(?<name>[^\\/\s'""<>|:*?]+)",
        RegexOptions.IgnoreCase)]
    internal static partial Regex UserProfilePattern();

    public static string MaskCookieValues(string input)
    {
        // An empty string is returned as the same instance, with no regex run.
        if (input.Length == 0)
        {
            return input;
        }

        // For example "The 'sid' = 'abc'" becomes "The 'sid' = '***'".
        return CookieFieldPattern().Replace(input, "$1" + Redacted + "$2");
    }

    public static string MaskUrlQueryValues(string input)
    {
        if (input.Length == 0)
        {
            return input;
        }

        return UrlQueryPattern().Replace(input, match =>
            match.Groups[1].Value +
            QueryPairPattern().Replace(match.Groups[2].Value,
                pair => pair.Groups["name"].Value + '=' + Redacted));
    }

    public static string MaskUserProfiles(string input)
    {
        // Cheap pre-check keeps the regex off the (dominant) path of strings that cannot
        // contain a user-profile path: every match needs one of these markers.
        if (!MayContainUserProfile(input))
        {
            return input;
        }

        // The prefix is kept and only the account segment is replaced: "C:\Users\alice\app"
        // becomes "C:\Users\***\app".
        return UserProfilePattern().Replace(input, match => match.Groups["prefix"].Value + Redacted);
    }

    // The prefix anchor requires `Users`/`home`/`Documents and Settings` at a path-segment
    // left edge, so three markers cover every match case-insensitively.
    private static bool MayContainUserProfile(string input) =>
        input.Length > 6 && (input.Contains("Users", System.StringComparison.OrdinalIgnoreCase)
                             || input.Contains("home", System.StringComparison.OrdinalIgnoreCase)
                             || input.Contains("Documents and Settings",
                                 System.StringComparison.OrdinalIgnoreCase));
}
