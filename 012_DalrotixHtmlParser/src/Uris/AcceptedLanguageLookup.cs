using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.HtmlParser.Uris;

/// <summary>
/// Picks the Accept-Language code to send for a URL in international audits: the code of the first
/// configured language whose URL pattern the URL matches, else the audit's default code.
/// A pattern is a full URL prefix ("https://example.com/fr/"), a part of the path and query
/// ("/fr/", "lang=fr"), or either with * wildcards; letter case is ignored.
/// </summary>
public sealed class AcceptedLanguageLookup
{
    private readonly string _defaultCode;
    private readonly List<(string Pattern, string Code)> _patterns;

    private AcceptedLanguageLookup(string defaultCode, List<(string Pattern, string Code)> patterns)
    {
        _defaultCode = defaultCode;
        _patterns = patterns;
    }

    public static AcceptedLanguageLookup Load(string defaultCode, IEnumerable<AcceptLanguage> acceptLanguages)
    {
        var patterns = new List<(string, string)>();
        foreach (var language in acceptLanguages ?? [])
        {
            if (!string.IsNullOrWhiteSpace(language?.UrlPattern) && !string.IsNullOrWhiteSpace(language.Code))
            {
                patterns.Add((language.UrlPattern.Trim(), language.Code.Trim()));
            }
        }

        return new AcceptedLanguageLookup(defaultCode, patterns);
    }

    public string LanguageCode(Uri uri)
    {
        if (uri == null)
        {
            return _defaultCode;
        }

        foreach (var (pattern, code) in _patterns)
        {
            if (Matches(uri, pattern))
            {
                return code;
            }
        }

        return _defaultCode;
    }

    private static bool Matches(Uri uri, string pattern)
    {
        var isFullUrl = pattern.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || pattern.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        var text = isFullUrl || !uri.IsAbsoluteUri ? uri.ToString() : uri.PathAndQuery;
        if (pattern.Contains('*'))
        {
            // A full URL pattern must match from the start; a path pattern anywhere.
            var regex = (isFullUrl ? "^" : string.Empty) + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*");

            return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        return isFullUrl
            ? text.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
            : text.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }
}
