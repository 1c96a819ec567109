/*
 * Tags where a discovered URI was found: the crawl root, anchors, media tags, canonical and
 * hreflang links, HTTP headers, sitemaps, redirects or external lists.
 */
namespace Dalrotix.Core.Crawler
{
    public enum UriSource
    {
        /// <summary>
        /// Members have no explicit values, so each one takes its position from 0, and inserting a
        /// member shifts every later number.
        /// </summary>
        Root,
        Anchor,
        AnchorInContent,
        ImageTag,
        AMPImageTag,
        AMPAudioTag,
        AMPVideoTag,
        StyleSheet,
        StyleSheetImage,
        IconImage,
        Javascript,
        VideoTag,
        AudioTag,
        PictureTag,
        PluginTag,
        CanonicalHTTPHeader,
        CanonicalNextHTTPHeader,
        CanonicalPreviousHTTPHeader,
        CanonicalLink,
        CanonicalNextLink,
        CanonicalPreviousLink,
        HreflangLink,
        HreflangHTTPHeader,
        AlternateLink,
        AlternateHTTPHeader,
        XMLSitemap,
        XMLSitemapHreflang,
        GoogleAnalytics,
        FaviconImage,
        FontLink,
        IframeOrAjax,
        Ajax,
        GoogleSearchAnalytics,
        Majestic,
        AMP_HTML_Link,
        Unknown,
        Redirect,
        UrlList,
        Browser,
        Iframe,
        ImageSrcSet,
        PictureSrcSet,
        Script
    }
}
