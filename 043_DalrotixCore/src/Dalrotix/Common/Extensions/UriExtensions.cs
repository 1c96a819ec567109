using Dalrotix.Common.Uris;

namespace Dalrotix.Common.Extensions;

/// <summary>Extension forms of the UriHelper members callers use on a URI or URL text.</summary>
public static class UriExtensions
{
    public static Uri ToRootUri(this Uri uri) => UriHelper.ToRootUri(uri);

    public static Uri ToDomainUri(this Uri uri) => UriHelper.ToDomainUri(uri);

    public static string ToDomainUrl(this Uri uri) => UriHelper.ToDomainUrl(uri);

    public static string ToRootUrl(this Uri uri) => UriHelper.ToRootUrl(uri);

    public static string ToAbsoluteUrl(this Uri uri, bool includeQuery) => UriHelper.ToAbsoluteUrl(uri, includeQuery);

    public static bool IsHttpProtocol(this Uri? uri) => UriHelper.IsHttpProtocol(uri);

    /// <summary>True when the path ends in a file extension of a non-HTML resource (style sheet, script, image, PDF ...).</summary>
    public static bool HasResourceExtension(this Uri uri)
    {
        return !UriHelper.IsHtmlExtension(uri) && UriHelper.MimeType(uri, string.Empty).Length > 0;
    }

    /// <summary>True for text starting with "http://" or "https://".</summary>
    public static bool IsHttpUrl(this string? url) => UriHelper.IsHttpProtocol(url);

    public static Uri? TryCreateUri(this string? url) => UriHelper.TryCreate(url);
}
