/*
 * Turns a crawled page's rendered DOM into lists of URIs to crawl or check, leaving the actual
 * element extraction to subclasses through abstract per-element methods. Each public entry point
 * returns an empty result when RenderedDom has no content, gathers values from those extractors,
 * filters them by UriSource, and drops entries whose Uri is null. GetAllUris combines followable
 * anchors with every canonical-family value and can remove pagination targets. Subclasses resolve
 * raw attribute values through GetUriWithoutFragment, which takes its base from GetBaseUri, can
 * strip script and stylesheet version query strings, and passes the result through the optional
 * UrlRewriter.
 */
using CsQuery;
using CsQuery.Utility;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Links;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Holds the configuration, rewriter and logger in readonly fields set by the constructor, so
    /// one instance keeps the same settings for every page it parses.
    /// </summary>
    abstract class HyperLinkParser : IHyperLinkParser
    {
        /// <summary>
        /// Read for the nofollow-following flags, the pagination flag and the two keep-query-string
        /// flags.
        /// </summary>
        readonly IHyperLinkParserConfiguration _configuration;
        readonly ILogger _logger;

        public IHyperLinkParserConfiguration HyperLinkParserConfiguration
        {
            get { return _configuration; }
        }

        /// <summary>
        /// May be null; RewriteUri checks for that before using it.
        /// </summary>
        readonly UrlRewriter _urlRewriter;
        public UrlRewriter UrlRewriter => _urlRewriter;

        public HyperLinkParser(IHyperLinkParserConfiguration configuration, UrlRewriter urlRewriter, ILogger logger)
        {
            _configuration = configuration;
            _logger = logger;
            _urlRewriter = urlRewriter;
        }

        /// <summary>
        /// Hreflang entries come out of the same GetCanonicalValues call as canonicals and are kept
        /// only when their source is the hreflang HTTP header or hreflang link; the page URI is
        /// passed as the base, not GetBaseUri.
        /// </summary>
        public virtual IEnumerable<ParsedUri> GetHreflangUris(CrawledPage crawledPage)
        {
            var parsedUris = new List<ParsedUri>();

            // A null or zero-length rendered DOM returns the empty list without calling any
            // extractor.
            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
                return parsedUris;

            var canonicals = GetCanonicalValues(crawledPage, crawledPage.Uri);

            if (canonicals != null)
            {
                parsedUris.AddRange(canonicals.Where(u => u.Source == UriSource.HreflangHTTPHeader || u.Source == UriSource.HreflangLink));
            }           

            return parsedUris.Where(p => p.Uri != null);
        }

        /// <summary>
        /// Same pattern as GetHreflangUris, keeping only AMP_HTML_Link entries from the canonical
        /// values.
        /// </summary>
        public virtual IEnumerable<ParsedUri> GetAmpUris(CrawledPage crawledPage)
        {
            var parsedUris = new List<ParsedUri>();

            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
                return parsedUris;

            var canonicals = GetCanonicalValues(crawledPage, crawledPage.Uri);

            if (canonicals != null)
            {
                parsedUris.AddRange(canonicals.Where(u => u.Source == UriSource.AMP_HTML_Link));
            }           

            return parsedUris.Where(p => p.Uri != null);
        }

        /// <summary>
        /// Results keep extractor order: iframe, video, audio, CSS, image, JavaScript, picture,
        /// plugin. The same URL found by two extractors appears twice, since nothing removes
        /// duplicates.
        /// </summary>
        public virtual IEnumerable<ParsedUri> GetResourceUris(CrawledPage crawledPage)
        {
            var parsedUris = new List<ParsedUri>();

            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
                return parsedUris;

            parsedUris.AddRange(GetIFrameValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetVideoValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetAudioValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetCssValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetImageValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetJavaScriptValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetPictureValues(crawledPage, crawledPage.Uri));
            parsedUris.AddRange(GetPluginValues(crawledPage, crawledPage.Uri));

            // The null filter is lazy and runs each time the result is enumerated.
            return parsedUris.Where(p => p.Uri != null);
        }

        /// <summary>
        /// With an empty DOM, HtmlLinks is left unassigned and ParsedUris is an empty list, so
        /// callers get a non-null ParsedUris either way.
        /// </summary>
        public virtual HyperLinkParserResults GetAllUris(CrawledPage crawledPage)
        {
            var linkParserResults = new HyperLinkParserResults();
            linkParserResults.ParsedUris = new List<ParsedUri>();

            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
                return linkParserResults;

            linkParserResults.HtmlLinks = GetAnchorsValues(crawledPage, crawledPage.Uri);

            List<ParsedUri> anchorLinks = new List<ParsedUri>();

            // An anchor is followed only when DontCrawl is not set to true. It must also be
            // either not nofollow or nofollow but allowed by the setting for
            // its side. Because && binds tighter than ||, the setting checked is the one matching
            // IsInternal.
            for (var i = 0; i < linkParserResults.HtmlLinks.Links.Count; i++)
            {
                var link = linkParserResults.HtmlLinks.Links[i];
                // Null DontCrawl and IsNofollow count as false. Example: an internal nofollow link
                // with FollowInternalNofollowLinks false is skipped, while an external nofollow
                // link with FollowExternalNofollowLinks true is kept.
                if (!link.DontCrawl.GetValueOrDefault()
                    && (!link.IsNofollow.GetValueOrDefault()
                        || (link.IsInternal && _configuration.FollowInternalNofollowLinks || !link.IsInternal &&
                            _configuration.FollowExternalNofollowLinks)))
                {
                    if (link.Uri != null)
                    {
                        // IsNofollow is carried over so later stages can tell a followed nofollow
                        // link from a plain one.
                        var pl = new ParsedUri() { 
                            Source = UriSource.Anchor, 
                            Uri = link.Uri, 
                            IsNofollow = link.IsNofollow.GetValueOrDefault() 
                        };
                        anchorLinks.Add(pl);
                    }
                }
            }

            linkParserResults.ParsedUris.AddRange(anchorLinks);

            // Canonical values are appended after the anchors without filtering, so hreflang, AMP
            // and next/previous entries all land in ParsedUris.
            linkParserResults.ParsedUris.AddRange(GetCanonicalValues(crawledPage, crawledPage.Uri));             

            // Pagination removal runs before the null filter, so it sees every entry that has been
            // collected.
            if (_configuration.DontCrawlPaginationUrls)
                linkParserResults.ParsedUris = RemovePaginationUris(linkParserResults.ParsedUris);
        
            linkParserResults.ParsedUris = linkParserResults.ParsedUris.Where(p => p.Uri != null).ToList();

            return linkParserResults;
        }

        /// <summary>
        /// Removes every entry whose full URL equals the URL of any next/previous entry, including
        /// those entries themselves. Example: a rel=next to "/page/2" plus an anchor to "/page/2"
        /// removes both. With no pagination entries the same list instance is returned.
        /// </summary>
        private List<ParsedUri> RemovePaginationUris(List<ParsedUri> parsedUris)
        {
            var paginationLinks = parsedUris.Where(u => u.Source == UriSource.CanonicalNextHTTPHeader
            || u.Source == UriSource.CanonicalNextLink
            || u.Source == UriSource.CanonicalPreviousHTTPHeader
            || u.Source == UriSource.CanonicalPreviousLink).ToList();

            if (paginationLinks.Count > 0)
            {
                var newParsedUris = new List<ParsedUri>();
                for (int i = 0; i < parsedUris.Count; i++)
                {
                    var u = parsedUris[i];
                    var skip = false;
                    for (int p = 0; p < paginationLinks.Count; p++)
                    {
                        var pl = paginationLinks[p];
                        // Comparison is on ToFullUrl strings, so entries with different sources
                        // but the same address match.
                        if (u.Uri.ToFullUrl() == pl.Uri.ToFullUrl())
                        {
                            skip = true;
                            break;
                        }
                    }

                    if (!skip)
                        newParsedUris.Add(u);
                }
                parsedUris = newParsedUris;
            }

            return parsedUris;
        }

        /// <summary>
        /// Throws ArgumentNullException naming crawledPage when the page is null.
        /// </summary>
        protected virtual void CheckParams(CrawledPage crawledPage)
        {
            if (crawledPage == null)
            {
                throw new ArgumentNullException("crawledPage");
            }
        }

        /// <summary>
        /// Starts from the page URI and replaces it with the base href value when that value
        /// parses. Values starting with "http" (which includes "https") are treated as absolute;
        /// anything else, such as "/z/", is resolved against the page URI. Any creation failure
        /// leaves the page URI as the result.
        /// </summary>
        protected virtual Uri GetBaseUri(CrawledPage crawledPage)
        {
            Uri result = crawledPage.Uri;

            string baseHrefValue = GetBaseHrefValue(crawledPage);
            if (!string.IsNullOrEmpty(baseHrefValue))
            {
                if (baseHrefValue.StartsWith("http"))
                {
                    try
                    {
                        result = UriUtilities.Create(baseHrefValue);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        result = UriUtilities.Create(baseHrefValue, crawledPage.Uri);
                    }
                    catch
                    {
                    }
                }                
            }

            return result;
        }

        protected abstract HtmlLinks GetAnchorsValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetCanonicalValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetIFrameValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetVideoValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetImageValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetCssValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetJavaScriptValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetAudioValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetPictureValues(CrawledPage crawledPage, Uri baseUri);
        protected abstract IEnumerable<ParsedUri> GetPluginValues(CrawledPage crawledPage, Uri baseUri);        

        /// <summary>
        /// The base is recomputed on every call from GetBaseHrefValue. Any exception during
        /// creation leaves uri null, and that null is still handed to RewriteUri.
        /// </summary>
        protected virtual Uri GetUriWithoutFragment(CrawledPage crawledPage, string rawlUrl, UriSource? source = null)
        {
            Uri uri = null;

            try
            {
                Uri baseUri = GetBaseUri(crawledPage);

                // Version stripping applies only to JavaScript or StyleSheet sources whose
                // matching keep-query-string flag is false; every other source skips it.
                if (source != null && ((source == UriSource.Javascript && !_configuration.KeepJavaScriptQueryStringParams) || (source == UriSource.StyleSheet && !_configuration.KeepStyleSheetQueryStringParams)))
                {
                    if (source == UriSource.Javascript)
                        uri = UrlVersionNumberStripper.StripJs(rawlUrl, baseUri);
                    else
                        uri = UrlVersionNumberStripper.StripCss(rawlUrl, baseUri);
                }
                
                // Also covers a stripper returning null, so a stripped value that can't be
                // produced falls back to ordinary resolution against the base.
                if (uri == null)
                    uri = UriUtilities.Create(rawlUrl, baseUri);
            }
            catch
            {
            }

            return RewriteUri(uri);
        }

        /// <summary>
        /// When the rewriter is missing or inactive, the URI is returned unchanged.
        /// </summary>
        protected Uri RewriteUri(Uri uri)
        {
            // Check if URL rewriting is active, and if so, perform rewrite
            if (UrlRewriter != null && UrlRewriter.Active)
                return UrlRewriter.Rewrite(uri);

            return uri;
        }

        /// <summary>
        /// Delegates to the page's own nofollow check.
        /// </summary>
        protected virtual bool HasRobotsNoFollow(CrawledPage crawledPage)
        {           
            return crawledPage.IsCrawlPageNoFollowed();
        }

        /// <summary>
        /// True only when rel equals "canonical" ignoring case, href is non-blank, and the href
        /// resolved through GetUriWithoutFragment (so base href and rewriting apply) gives a full
        /// URL that differs by ordinal comparison from the page's full URL.
        /// </summary>
        protected virtual bool HasRelCanonicalPointingToDifferentUrl(IDomObject e, CrawledPage crawledPage)
        {
            return e.HasAttribute("rel")
                   && !string.IsNullOrWhiteSpace(e.Attributes["rel"])
                   && string.Equals(e.Attributes["rel"], "canonical", StringComparison.OrdinalIgnoreCase)
                   && e.HasAttribute("href")
                   && !string.IsNullOrWhiteSpace(e.Attributes["href"])
                   && !string.Equals(GetUriWithoutFragment(crawledPage, e.Attributes["href"]).ToFullUrl(), crawledPage.Uri.ToFullUrl(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A null or empty return makes GetBaseUri use the page URI.
        /// </summary>
        protected abstract string GetBaseHrefValue(CrawledPage crawledPage);

        protected bool IsEmptyOrRelative(string url)
        {
            return false;

        }
    }
}
