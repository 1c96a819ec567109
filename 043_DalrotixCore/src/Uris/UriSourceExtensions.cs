/*
 * Classifies URI sources by whether they point at HTML pages, as opposed to resources such as
 * images, scripts or stylesheets.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Uris;

public static class UriSourceExtensions
{
    /// <summary>
    /// Returns true for 22 sources and false for everything else, including every resource source
    /// such as ImageTag or StyleSheet.
    /// </summary>
    public static bool IsHtmlSource(this UriSource source)
    {
        switch (source)
        {
            case UriSource.Root:
            case UriSource.Anchor:
            case UriSource.AnchorInContent:
            case UriSource.CanonicalHTTPHeader:
            case UriSource.CanonicalNextHTTPHeader:
            case UriSource.CanonicalPreviousHTTPHeader:
            case UriSource.CanonicalLinkResponse:
            case UriSource.CanonicalLinkRendered:
            case UriSource.CanonicalNextLink:
            case UriSource.CanonicalPreviousLink:
            case UriSource.HreflangLink:
            case UriSource.HreflangHTTPHeader:
            case UriSource.AlternateLink:
            case UriSource.AlternateHTTPHeader:
            case UriSource.XMLSitemap:
            case UriSource.XMLSitemapHreflang:
            case UriSource.GoogleAnalytics:
            case UriSource.GoogleSearchAnalytics:
            case UriSource.Majestic:
            case UriSource.AMP_HTML_Link:
            case UriSource.UrlList:
            case UriSource.SeedList:

                return true;
        }

        return false;
    }

    /// <summary>
    /// Holds the same 22 sources that IsHtmlSource accepts, in a different order, so adding an HTML
    /// source means updating both places. A new list is built on every call, so a caller may change
    /// it without affecting others.
    /// </summary>
    public static List<UriSource> HtmlSources()
    {
        return new List<UriSource>
        {
            UriSource.Root,
            UriSource.Anchor,
            UriSource.SeedList,
            UriSource.AMP_HTML_Link,
            UriSource.AnchorInContent,
            UriSource.CanonicalHTTPHeader,
            UriSource.CanonicalNextHTTPHeader,
            UriSource.CanonicalPreviousHTTPHeader,
            UriSource.CanonicalLinkResponse,
            UriSource.CanonicalLinkRendered,
            UriSource.CanonicalNextLink,
            UriSource.CanonicalPreviousLink,
            UriSource.HreflangLink,
            UriSource.HreflangHTTPHeader,
            UriSource.AlternateLink,
            UriSource.AlternateHTTPHeader,
            UriSource.XMLSitemap,
            UriSource.XMLSitemapHreflang,
            UriSource.GoogleAnalytics,
            UriSource.GoogleSearchAnalytics,
            UriSource.Majestic,
            UriSource.UrlList
        };
    }
}
