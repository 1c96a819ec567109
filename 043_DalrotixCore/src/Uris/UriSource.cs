/*
 * Where a discovered URL came from: HTML and AMP tags, stylesheets and scripts, canonical,
 * hreflang and alternate links from markup or HTTP headers, sitemaps, redirects, URL and seed
 * lists, and other sources. Values are implicit from Root at zero, so inserting a member anywhere
 * but the end renumbers every later one.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Uris
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<UriSource>))] 
    public enum UriSource
    {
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
        CanonicalLinkResponse,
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
        Script,
        SeedList,
        ScriptImage,
        CanonicalLinkRendered
    }
}
