using Dalrotix.Common.Hashing;

namespace Dalrotix.Common.Uris;

/// <summary>
/// URL helpers of the crawler. Hashes are StringHasher hashes of the absolute URL text, the same
/// values UriCache stores as UriHash.
/// </summary>
public static class UriHelper
{
    private static readonly HashSet<string> HtmlExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "", ".html", ".htm", ".xhtml", ".shtml", ".php", ".asp", ".aspx", ".jsp", ".cfm"
    };

    /// <summary>The absolute URI of the trimmed text, or null when it is none.</summary>
    public static Uri? TryCreate(string? url)
    {
        return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>The text resolved against the base URI (absolute text stands alone), or null.</summary>
    public static Uri? TryCreate(string? url, Uri? baseUri)
    {
        if (baseUri is null)
        {
            return TryCreate(url);
        }

        return url != null && Uri.TryCreate(baseUri, url.Trim(), out var uri) ? uri : null;
    }

    public static Uri? TryCreate(string? url, string? baseUrl) => TryCreate(url, TryCreate(baseUrl));

    /// <summary>
    /// Resolves an href against the page URI; with <paramref name="httpOnly"/> only http(s)
    /// results count as success.
    /// </summary>
    public static (bool Success, Uri? Uri) TryCreate(Uri baseUri, string? href, bool httpOnly)
    {
        var uri = string.IsNullOrEmpty(href) ? null : TryCreate(href, baseUri);
        return uri != null && (!httpOnly || IsHttpProtocol(uri)) ? (true, uri) : (false, null);
    }

    public static long UriHash(this Uri? uri) => uri is null ? 0 : StringHasher.HashText(uri.AbsoluteUri);

    public static long UriHash(string? url) => TryCreate(url) is { } uri ? UriHash(uri) : StringHasher.HashText(url);

    /// <summary>The hash of the URI, with or without its "#fragment".</summary>
    public static long UriHash(Uri? uri, bool includeFragment) =>
        uri is null ? 0 : includeFragment || uri.Fragment.Length == 0 ? UriHash(uri) : StringHasher.HashText(uri.GetLeftPart(UriPartial.Query));

    public static long UriHash(string? url, bool includeFragment) => TryCreate(url) is { } uri ? UriHash(uri, includeFragment) : StringHasher.HashText(url);

    /// <summary>
    /// Resolves raw URL text against the base URI and hashes the result; only links keep their
    /// "#fragment". (0, null) when the text makes no absolute URI.
    /// </summary>
    public static (long UriHash, Uri? Uri) UriHash(this string rawUrl, Uri? baseUri, bool isLink)
    {
        var uri = TryCreate(rawUrl, baseUri);
        if (uri is null)
        {
            return (0, null);
        }

        if (!isLink && uri.Fragment.Length > 0)
        {
            uri = new Uri(uri.GetLeftPart(UriPartial.Query));
        }

        return (UriHash(uri), uri);
    }

    /// <summary>Hash of the absolute URL without its "scheme://", so http and https forms match.</summary>
    public static long WithoutProtocolHash(Uri uri) => StringHasher.Hash(WithoutProtocol(uri));

    /// <summary>
    /// Hash of the URL as duplicates are compared: without scheme, a leading "www.", the fragment
    /// and a trailing slash, in lower case. The given hash is kept for a URL with nothing left.
    /// </summary>
    public static long NormalizeHash(Uri uri, long uriHash)
    {
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var normalized = (host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port) + uri.AbsolutePath.TrimEnd('/') + uri.Query).ToLowerInvariant();
        return normalized.Length == 0 ? uriHash : StringHasher.Hash(normalized);
    }

    /// <summary>The text the URI was made from.</summary>
    public static string OriginalUrl(this Uri uri) => uri.OriginalString;

    /// <summary>The site root, scheme://host[:port]/.</summary>
    public static Uri ToRootUri(Uri uri) => new(uri.GetLeftPart(UriPartial.Authority) + "/");

    public static Uri? ToRootUri(string? url) => TryCreate(url) is { } uri ? ToRootUri(uri) : null;

    public static Uri ToDomainUri(Uri uri) => ToRootUri(uri);

    public static Uri? ToDomainUri(string? url) => ToRootUri(url);

    /// <summary>The site root as text, scheme://host[:port]/.</summary>
    public static string ToDomainUrl(Uri uri) => ToRootUri(uri).AbsoluteUri;

    public static string? ToDomainUrl(string? url) => ToRootUri(url)?.AbsoluteUri;

    /// <summary>The root-domain address: the site root without a leading "www.".</summary>
    public static string ToRootUrl(Uri uri)
    {
        var builder = new UriBuilder(ToRootUri(uri));
        if (builder.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            builder.Host = builder.Host[4..];
        }

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>The absolute URL, with or without its query.</summary>
    public static string ToAbsoluteUrl(Uri uri, bool includeQuery) => includeQuery ? uri.AbsoluteUri : uri.GetLeftPart(UriPartial.Path);

    /// <summary>The last label of the host with its dot (".com"); empty for IP addresses and dotless hosts.</summary>
    public static string Tld(Uri uri)
    {
        var host = uri.Host;
        var dot = host.LastIndexOf('.');
        return uri.HostNameType != UriHostNameType.Dns || dot < 0 ? string.Empty : host[dot..].ToLowerInvariant();
    }

    public static string Tld(string? url) => TryCreate(url) is { } uri ? Tld(uri) : string.Empty;

    public static bool IsHttp(Uri? uri) => uri is { IsAbsoluteUri: true } && uri.Scheme == Uri.UriSchemeHttp;

    public static bool IsHttps(Uri? uri) => uri is { IsAbsoluteUri: true } && uri.Scheme == Uri.UriSchemeHttps;

    public static bool IsHttpProtocol(Uri? uri) => IsHttp(uri) || IsHttps(uri);

    public static bool IsHttpProtocol(ReadOnlySpan<char> url)
    {
        url = url.TrimStart();
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsHttpProtocol(string? url) => IsHttpProtocol(url.AsSpan());

    /// <summary>
    /// False for text that addresses nothing to fetch or report: empty, a same-page "#" fragment,
    /// "javascript:" and "data:" URLs.
    /// </summary>
    public static bool IsCrawlableUrl(ReadOnlySpan<char> url)
    {
        url = url.Trim();
        return !url.IsEmpty
               && url[0] != '#'
               && !url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
               && !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the path has no file extension or an HTML page extension.</summary>
    public static bool IsHtmlExtension(Uri uri) => HtmlExtensions.Contains(Path.GetExtension(uri.AbsolutePath));

    /// <summary>The content type of the path's extension, or <paramref name="defaultMimeType"/>.</summary>
    public static string MimeType(Uri uri, string defaultMimeType)
    {
        return UriMimeTyperMapper.GetMimeType(uri.AbsolutePath, defaultMimeType);
    }

    /// <summary>The last path segment ("page.html"), empty for a directory path.</summary>
    public static string FileName(Uri uri) => Uri.UnescapeDataString(uri.Segments[^1].TrimEnd('/'));

    /// <summary>The lower-case host of a URL, or of "host/path" text without a scheme; null when none.</summary>
    public static string? ExtractHost(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return null;
        }

        var uri = TryCreate(entry) ?? TryCreate("http://" + entry.Trim().TrimStart('/'));
        return string.IsNullOrEmpty(uri?.Host) ? null : uri.Host.ToLowerInvariant();
    }

    /// <summary>
    /// Reads a Refresh header ("5; url=/next"): whether it names a URL, and that URL.
    /// </summary>
    public static (bool IsMetaRefresh, string? Url) ParseMetaRefreshUrl(string? refresh)
    {
        if (string.IsNullOrWhiteSpace(refresh))
        {
            return (false, null);
        }

        var index = refresh.IndexOf("url", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return (false, null);
        }

        var url = refresh[(index + 3)..].TrimStart(' ', '=').Trim().Trim('\'', '"');
        return url.Length > 0 ? (true, url) : (false, null);
    }

    public static bool ContainsUpperCase(Uri uri) => WithoutProtocol(uri).Any(char.IsUpper);

    public static bool ContainsSpace(Uri uri) => uri.OriginalString.Contains(' ') || uri.AbsoluteUri.Contains("%20", StringComparison.Ordinal);

    public static bool ContainsDoubleSlash(Uri uri) => uri.AbsolutePath.Contains("//", StringComparison.Ordinal);

    /// <summary>True when one path segment occurs more than once ("/a/b/a/").</summary>
    public static bool ContainsRepetitiveSegments(Uri uri)
    {
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length != segments.Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private static string WithoutProtocol(Uri uri)
    {
        var text = uri.AbsoluteUri;
        var separator = text.IndexOf("://", StringComparison.Ordinal);
        return separator < 0 ? text : text[(separator + 3)..];
    }
}
