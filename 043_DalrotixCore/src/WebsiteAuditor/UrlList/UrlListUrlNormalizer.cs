namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public static class UrlListUrlNormalizer
{
    private const string HttpScheme = "http://";
    private const string HttpsScheme = "https://";
    private const string ProtocolRelativePrefix = "//";

    public static string Normalize(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            // Null, empty or whitespace-only input is returned as given, untrimmed.
            return url;
        }

        var trimmed = url.Trim();

        if (trimmed.StartsWith(HttpScheme, StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith(HttpsScheme, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        if (trimmed.StartsWith(ProtocolRelativePrefix, StringComparison.Ordinal))
        {
            return "https:" + trimmed;
        }

        if (trimmed.StartsWith('/'))
        {
            return trimmed;
        }

        return CanPrependScheme(trimmed)
            ? HttpsScheme + trimmed
            : trimmed;
    }

    /// <summary>
    /// Examines only the text before the first '/', '?' or '#'. An '@' rules it out, having no
    /// colon allows it, and a colon is accepted only as host:port: 'example.com:8080/x' gains
    /// https, while 'mailto:a' and 'user@host' do not.
    /// </summary>
    private static bool CanPrependScheme(string trimmed)
    {
        var pathIndex = trimmed.AsSpan().IndexOfAny('/', '?', '#');
        var prefix = pathIndex >= 0
            ? trimmed.AsSpan(0, pathIndex)
            : trimmed.AsSpan();

        if (prefix.Contains('@'))
        {
            return false;
        }

        var colonIndex = prefix.LastIndexOf(':');
        if (colonIndex < 0)
        {
            return true;
        }

        if (colonIndex > 0 && LooksLikeHost(prefix[..colonIndex]))
        {
            return IsPort(prefix[(colonIndex + 1)..]);
        }

        return false;
    }

    /// <summary>
    /// Counts as a host if it contains a dot, equals 'localhost' in any case, or is bracketed like
    /// '[::1]'.
    /// </summary>
    private static bool LooksLikeHost(ReadOnlySpan<char> value)
    {
        return value.Contains('.')
            || value.Equals("localhost".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || (value.Length > 1 && value[0] == '[' && value[^1] == ']');
    }

    /// <summary>
    /// Requires one or more ASCII digits forming a value from 1 to 65535; '0', '65536' and '80a'
    /// all fail.
    /// </summary>
    private static bool IsPort(ReadOnlySpan<char> value)
    {
        foreach (var ch in value)
        {
            if (!char.IsAsciiDigit(ch))
            {
                return false;
            }
        }

        return !value.IsEmpty && ushort.TryParse(value, out var port) && port > 0;
    }
}
