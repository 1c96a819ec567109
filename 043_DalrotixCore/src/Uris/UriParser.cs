/*
 * Extracts the URIs a crawled page points to and returns them in a pooled UriParserResults. The
 * URIs are anchors, canonical, pagination, hreflang, alternate and AMP link directives from Link
 * headers and <head> links, and script, stylesheet, image, video and audio resources. Parse runs
 * the stages in a fixed order: resolve any <base href> into the options' BaseUri, read link
 * directives, then read anchors and resources from the chosen DOM, each gated by configuration
 * flags. Every candidate string goes through the shared UriCache.TryParse with a UriType, and each
 * success becomes a pooled ParsedUri tagged with a UriSource. Relative resource paths resolve
 * against BaseUri, so the base step has to come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Serilog;
using Dalrotix.Common.Extensions;
using static Dalrotix.Common.Extensions.SpanSplitter;
using Dalrotix.Common.Statics;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.Core.Html;
using Dalrotix.HtmlParser.Html.Srcset;

namespace Dalrotix.Core.Uris;

public sealed class UriParser : IUriParser
{
    /// <summary>
    /// Message templates for the warnings below; each template is also passed to
    /// RepeatedEventLog.ShouldLog together with the exception, which decides whether a given
    /// failure is written again.
    /// </summary>
    internal const string ParseAnchorsFailedTemplate = "Error parsing Anchor Uris for {Url}";
    internal const string ParseLinkHeaderFailedTemplate = "Error Parsing HTTP Header {Name}";
    internal const string ParseHreflangHeaderFailedTemplate = "Error Parsing HTTP Header {Url}";

    /// <summary>
    /// Exact character patterns searched for inside one Link header entry. They must appear
    /// literally, with double quotes and no spaces, so rel="canonical" matches but rel=canonical or
    /// rel = "canonical" does not.
    /// </summary>
    private static readonly char[] HttpHeaderCanonicalChars = InitHttpHeaderCanonicalChars();
    private static readonly char[] HttpHeaderHreflangChars = InitHttpHeaderHreflangChars();
    private static readonly char[] HttpHeaderAlternateChars = InitHttpHeaderAlternateChars();
    private static readonly char[] HttpHeaderMediaChars = InitHttpHeaderMediaChars();
    private static readonly char[] HttpHeaderRelNextChars = InitHttpHeaderRelNextChars();
    private static readonly char[] HttpHeaderRelPrevChars = InitHttpHeaderRelPrevChars();
    /// <summary>
    /// Header names are matched by containment, ignoring case, so "Link" and "link" both qualify,
    /// as does any longer name containing those letters.
    /// </summary>
    private static readonly string HttpHeaderLinkName = "LINK";

    /// <summary>
    /// MIME types accepted in a &lt;picture&gt; &lt;source type&gt; attribute; a source whose type
    /// is not in this list is not chosen, for example "image/jxl".
    /// </summary>
    private static readonly string[] DecodableImageTypes =
    [
        "image/avif",
        "image/webp",
        "image/png",
        "image/jpeg",
        "image/gif",
        "image/svg+xml"
    ];

    /// <summary>
    /// Throttles repeated warnings; when no log is passed to the constructor it is
    /// RepeatedEventLog.None.
    /// </summary>
    private readonly RepeatedEventLog _repeatedEvents;
    private readonly HtmlLinkParser _htmlLinkParser;
    private readonly UriParserConfiguration _uriParserConfiguration;
    /// <summary>
    /// Every URI string found on the page is turned into a UriEntry through this cache's TryParse,
    /// keyed by a UriType and resolved against a base Uri.
    /// </summary>
    private readonly UriCache _uriCache;
    private readonly ILogger _logger;

    // Interns each hreflang value, so the few language codes that recur across many
    // pages share one string instance.
    internal static string InternHreflang(string hreflang) =>
        InternedHreflangValues.GetOrAdd(hreflang, static key => key);

    /// <summary>
    /// Keys compare ignoring case, so the first casing stored wins: after "nl" is added, a later
    /// "NL" returns the stored "nl" instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> InternedHreflangValues =
        new(StringComparer.OrdinalIgnoreCase);

    public UriParser(UriParserConfiguration uriParserConfiguration, HtmlLinkParser htmlLinkParser, UriCache uriCache, ILogger logger, RepeatedEventLog repeatedEvents = null)
    {
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        _uriParserConfiguration = uriParserConfiguration;
        _htmlLinkParser = htmlLinkParser;
        _uriCache = uriCache;
        // Log entries carry the concrete parser type as their source context.
        _logger = logger.ForContext(GetType());
    }

    public UriParserConfiguration Configuration => _uriParserConfiguration;

    // Per-stage timing hook, invoked once per sub-stage with a stable stage name.
    internal Action<string> StageCompleted { get; set; }

    /// <summary>
    /// The results object comes from ObjectPoolRegistry's pool rather than being allocated, and
    /// each ParsedUri added to it is taken from a pool as well. StageCompleted, when set, fires
    /// after the base, link-directive, anchor and resource stages; stages that are skipped do not
    /// fire it.
    /// </summary>
    public UriParserResults Parse(UriParserOptions uriParserOptions)
    {
        var results = ObjectPoolRegistry.UriParserResultsPool.Get();

        // Chooses the DOM for base, anchors and resources. When HtmlRenderedJavaScript is true,
        // the rendered DOM is used if present and otherwise falls back to the response DOM. When
        // it is false, the response DOM is always used, even if a rendered DOM exists.
        var dom = uriParserOptions.RenderedDom ?? uriParserOptions.ResponseDom;
        var domToUse = uriParserOptions.HtmlRenderedJavaScript ? dom : uriParserOptions.ResponseDom;

        // Must run before resources are parsed, because AddResourceUriEntry and AddImageParsedUri
        // read the BaseUri this sets. Link directives, in contrast, are resolved against the page
        // Uri.
        UpdateUriFromBaseDomElement(domToUse, uriParserOptions);
        StageCompleted?.Invoke("uri.base");

        ParseLinkDirectives(results, uriParserOptions.Uri, uriParserOptions.HttpHeaders, uriParserOptions.ResponseDom, uriParserOptions.RenderedDom);
        StageCompleted?.Invoke("uri.linkDirectives");

        // A missing or empty DOM skips anchors and resources entirely, while header-based link
        // directives above are still collected.
        if (domToUse != null && domToUse.Length > 0)
        {
            if (uriParserOptions.IncludeAnchors)
            {
                ParseAnchors(results, uriParserOptions, domToUse);
                StageCompleted?.Invoke("uri.anchors");
            }

            if (_uriParserConfiguration.IncludeResources)
            {
                ParseResources(results, uriParserOptions, domToUse);
                StageCompleted?.Invoke("uri.resources");
            }
        }

        return results;
    }

    /// <summary>
    /// Reads only the first base element that has an href. An absolute http or https href becomes
    /// BaseUri as is; any other value is resolved against the page Uri. If neither succeeds,
    /// BaseUri is left as the caller set it.
    /// </summary>
    private void UpdateUriFromBaseDomElement(IQueryableHtmlDocument dom, UriParserOptions uriParserOptions)
    {
        if (dom == null || dom.Length == 0)
        {
            if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                _logger.Verbose("DOM is null or empty for {Url}", uriParserOptions.Uri);
            }

            return;
        }

        var baseTags = dom.QuerySelectorAll("base[href]");
        if (baseTags.Length == 0)
        {
            return;
        }

        var href = baseTags[0].GetAttribute("href");
        if (string.IsNullOrEmpty(href))
        {
            return;
        }

        // Absolute http/https base hrefs are used as they stand.
        if (UriHelper.IsHttpProtocol(href) && Uri.TryCreate(href, UriKind.Absolute, out var absoluteHref))
        {
            uriParserOptions.BaseUri = absoluteHref;
            return;
        }

        if (Uri.TryCreate(uriParserOptions.Uri, href, out var baseUri))
        {
            uriParserOptions.BaseUri = baseUri;
        }
    }

    /// <summary>
    /// Delegates anchor extraction to HtmlLinkParser and then filters its links into results. Any
    /// exception is caught and logged with the page's absolute URI, so a bad page yields no anchors
    /// but does not stop resource parsing. If Parse throws, HtmlLinks is left unassigned.
    /// </summary>
    private void ParseAnchors(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        var uri = uriParserOptions.Uri;

        try
        {
            results.HtmlLinks = _htmlLinkParser.Parse(uriParserOptions, dom, uriParserOptions.IncludeAnchorBookmarks, UriHelper.UriHash(uri, false));

            AddHtmlLinkParseUris(results);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, ParseAnchorsFailedTemplate, ex, null))
            {
                _logger.Warning(ex, ParseAnchorsFailedTemplate, uri.AbsoluteUri);
            }
        }
    }

    /// <summary>
    /// Turns the parsed HtmlLinks into Anchor results, dropping links marked DontCrawl and nofollow
    /// links the configuration says not to follow.
    /// </summary>
    private void AddHtmlLinkParseUris(UriParserResults results)
    {
        if (results.HtmlLinks.Links.Count == 0)
        {
            return;
        }

        foreach (var link in results.HtmlLinks.Links)
        {
            var shouldDont = link.DontCrawl;
            if (shouldDont)
            {
                continue;
            }

            // A link whose nofollow state is unknown (null) is treated as followed.
            var nofollow = link.IsNofollow ?? false;

            if (nofollow)
            {
                // Internal nofollow links are dropped unless FollowInternalNofollowLinks is on,
                // and external ones unless FollowExternalNofollowLinks is on. A nofollow link with
                // IsInternal null meets neither test and is kept.
                if (
                    (link.IsInternal == true && _uriParserConfiguration.FollowInternalNofollowLinks == false)
                    ||
                    (link.IsInternal == false && _uriParserConfiguration.FollowExternalNofollowLinks == false))
                {
                    continue;
                }
            }

            // Links without a Uri are skipped; kept ones reuse the link's UriEntry instead of
            // parsing again, and carry the nofollow flag.
            if (link.Uri != null)
            {
                var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
                parsedUri.Source = UriSource.Anchor;
                parsedUri.UriEntry = link.UriEntry;
                parsedUri.IsNofollow = nofollow;
                results.Add(parsedUri);
            }
        }
    }

    /// <summary>
    /// Does nothing unless at least one of canonicals, alternate, pagination or hreflang is
    /// enabled. AMP link collection in the rendered DOM therefore also needs one of these four
    /// switched on. Headers are read before HTML, so header-derived results come first.
    /// </summary>
    private void ParseLinkDirectives(UriParserResults results, Uri uri, NameValueCollection httpHeaders, IQueryableHtmlDocument responseDom, IQueryableHtmlDocument renderedDom)
    {
        if (!_uriParserConfiguration.IncludeCanonicals && !_uriParserConfiguration.IncludeAlternate && !_uriParserConfiguration.IncludePagination && !_uriParserConfiguration.IncludeHreflang)
        {
            return;
        }
        
        ParseHttpHeadersForLinkDirectives(results, uri, httpHeaders);
        ParseHtmlForLinkDirectives(results, uri, responseDom, renderedDom);
    }

    /// <summary>
    /// Scans every header whose name contains LINK and splits its value on commas and newlines.
    /// NameValueCollection joins repeated headers with commas, so each piece is one link entry.
    /// </summary>
    private void ParseHttpHeadersForLinkDirectives(UriParserResults results, Uri uri, NameValueCollection httpHeaders)
    {
        if (httpHeaders == null || httpHeaders.Count == 0)
        {
            return;
        }

        for (var z = 0; z < httpHeaders.Keys.Count; z++)
        {
            var name = httpHeaders.Keys[z];

            if (string.IsNullOrEmpty(name) || !name.Contains(HttpHeaderLinkName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var headerValue = httpHeaders[name];

            if (string.IsNullOrEmpty(headerValue))
            {
                continue;
            }

            var linksByComma = new SplitEnumerator(headerValue.AsSpan(), [',', '\n']);
            foreach (var entry in linksByComma)
            {
                try
                {
                    // Empty pieces and pieces without a semicolon carry no parameters and are
                    // skipped.
                    if (entry.Characters.Length == 0)
                    {
                        continue;
                    }

                    if (entry.Characters.IndexOf(MemoryReducers.Char.SemiColon) == -1)
                    {
                        continue;
                    }

                    var isCanonical = entry.Characters.IndexOf(HttpHeaderCanonicalChars, StringComparison.OrdinalIgnoreCase) > -1;
                    
                    if (_uriParserConfiguration.IncludeCanonicals && isCanonical)
                    {
                        CreateHttpHeaderParsedUri(results, UriSource.CanonicalHTTPHeader, uri, entry.Characters);
                        continue;
                    }

                    var isAlternate = entry.Characters.IndexOf(HttpHeaderAlternateChars, StringComparison.OrdinalIgnoreCase) > -1;
                    if (_uriParserConfiguration.IncludeHreflang && isAlternate)
                    {
                        if (entry.Characters.Contains(HttpHeaderHreflangChars, StringComparison.OrdinalIgnoreCase))
                        {
                            HreflangHttpHeader(results, uri, entry.Characters);
                            continue;
                        }
                    }
                    
                    var isMedia = entry.Characters.IndexOf(HttpHeaderMediaChars, StringComparison.OrdinalIgnoreCase) > -1;
                    if (_uriParserConfiguration.IncludeAlternate && isAlternate && isMedia)
                    {
                        CreateHttpHeaderParsedUri(results, UriSource.AlternateHTTPHeader, uri, entry.Characters);
                        continue;
                    }
                    
                    // The prev check runs only when rel="next" is absent. No continue is needed
                    // after it because it is the last branch.
                    if (_uriParserConfiguration.IncludePagination)
                    {
                        var isNext = entry.Characters.IndexOf(HttpHeaderRelNextChars, StringComparison.OrdinalIgnoreCase) > -1;
                        if (isNext)
                        {
                            CreateHttpHeaderParsedUri(results, UriSource.CanonicalNextHTTPHeader, uri, entry.Characters);
                            continue;
                        }
                        
                        var isPrev = entry.Characters.IndexOf(HttpHeaderRelPrevChars, StringComparison.OrdinalIgnoreCase) > -1;
                        if (isPrev)
                        {
                            CreateHttpHeaderParsedUri(results, UriSource.CanonicalPreviousHTTPHeader, uri, entry.Characters);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_repeatedEvents.ShouldLog(_logger, ParseLinkHeaderFailedTemplate, e, null))
                    {
                        _logger.Warning(e, ParseLinkHeaderFailedTemplate, name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one HreflangHTTPHeader result from a single Link entry. The entry is split into
    /// parts, and the first part that UriCache accepts becomes the target URI. While no part has
    /// parsed, each later part is tried as a URI as well.
    /// </summary>
    private void HreflangHttpHeader(UriParserResults results, Uri uri, ReadOnlySpan<char> headerValue)
    {
        // parse the link directive values - Link: <link url>;rel="alternative";hreflang="nl" - 
        var externalEntries = new SplitEnumerator(headerValue, Separaters.Semicolon);
        UriEntry headerUri = null;
        string headerName = null;
        
        foreach (var entry in externalEntries)
        {
            try
            {
                if (headerUri == null)
                {
                    var uriValue = entry.Characters.Trim().TrimStart('<').TrimEnd('>').ToString();
                    var (success, entryUri) = _uriCache.TryParse(UriType.Hreflang, uri, uriValue);
                    if (success)
                    {
                        headerUri = entryUri;
                        continue;
                    }
                }

                // The language is read from the whole entry, not from the current part. It is the
                // text after hreflang=" up to the next double quote, so hreflang="en-GB" yields
                // en-GB. Without a closing quote no language is taken.
                if (string.IsNullOrEmpty(headerName))
                {
                    var hrefLangIndex = headerValue.IndexOf(HttpHeaderHreflangChars, StringComparison.OrdinalIgnoreCase);
                    if (hrefLangIndex > -1)
                    {
                        var expectedLangSliced = headerValue.Slice(hrefLangIndex + HttpHeaderHreflangChars.Length, headerValue.Length - (hrefLangIndex + HttpHeaderHreflangChars.Length));
                        var expectedLangEndIndex = expectedLangSliced.IndexOf('\"');
                        if (expectedLangEndIndex > -1)
                        {
                            headerName = expectedLangSliced.Slice(0, expectedLangEndIndex).ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_repeatedEvents.ShouldLog(_logger, ParseHreflangHeaderFailedTemplate, e, null))
                {
                    _logger.Warning(e, ParseHreflangHeaderFailedTemplate, uri.AbsoluteUri);
                }
            }
        }

        // Both the URI and a language are required; an entry missing either produces no result.
        // The language is interned before it is stored.
        if (!string.IsNullOrEmpty(headerName) && headerUri != null)
        {
            var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
            parsedUri.Source = UriSource.HreflangHTTPHeader;
            parsedUri.UriEntry = headerUri;
            parsedUri.ExpectedLanguage = InternHreflang(headerName);
            results.Add(parsedUri);
        }
    }

    private void CreateHttpHeaderParsedUri(UriParserResults results, UriSource source, Uri uri, ReadOnlySpan<char> headerValue)
    {
        var startIndex = headerValue.IndexOf('<');
        var endIndex = headerValue.IndexOf('>');

        if (startIndex == -1 || endIndex == -1)
        {
            return;
        }
                        
        var canonical = headerValue.Slice(startIndex, endIndex).TrimStart('<').TrimEnd('>');

        // A semicolon inside the extracted text means the brackets did not enclose just the URL,
        // so the entry is dropped.
        if (canonical.IndexOf(MemoryReducers.Char.SemiColon) > -1)
        {
            return;
        }
        
        var (success, uriEntry) = _uriCache.TryParse(UriType.Canonical, uri, canonical.ToString());
        if (!success)
        {
            return;
        }

        var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
        parsedUri.Source = source;
        parsedUri.UriEntry = uriEntry;
        results.Add(parsedUri);
    }
    
    /// <summary>
    /// Canonicals are taken from the response DOM (CanonicalLinkResponse). AMP, canonical, hreflang
    /// and alternate links are taken from the rendered DOM. Without a rendered DOM, only canonicals
    /// from the response HTML are collected here.
    /// </summary>
    private void ParseHtmlForLinkDirectives(UriParserResults results, Uri uri, IQueryableHtmlDocument responseDom, IQueryableHtmlDocument renderedDom)
    {
         
        if (_uriParserConfiguration.IncludeCanonicals && responseDom != null && responseDom.Length > 0)
        {
            foreach (var element in responseDom.QuerySelectorAll("head link").AsEnumerable())
            {
                // Elements flagged by ShouldExclude are ignored. Rel must equal "canonical" as a
                // whole, ignoring case, so a multi-token rel value does not match.
                if (element.ShouldExclude())
                {
                    continue;
                }
                
                var relAttribute = element.GetAttribute("rel");
                var hrefAttribute = element.GetAttribute("href");

                if (string.IsNullOrEmpty(relAttribute))
                {
                    continue;
                }

                if (!relAttribute.Equals("canonical", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(hrefAttribute))
                {
                    continue;
                }

                var (success, uriEntry) = _uriCache.TryParse(UriType.Canonical, uri, hrefAttribute);
                if (!success)
                {
                    continue;
                }

                var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
                parsedUri.Source = UriSource.CanonicalLinkResponse;
                parsedUri.UriEntry = uriEntry;
                // The response canonical keeps a reference to its element and copies its
                // ShouldNotCrawl state into DontCrawl.
                parsedUri.HtmlElement = element;
                parsedUri.DontCrawl = element.ShouldNotCrawl();

                results.Add(parsedUri);
            }
        }

        if (renderedDom == null || renderedDom.Length == 0)
        {
            return;
        }

        foreach (var element in renderedDom.QuerySelectorAll("head link").AsEnumerable())
        {
            if (element.ShouldExclude())
            {
                continue;
            }
            
            var relAttribute = element.GetAttribute("rel");
            var hrefAttribute = element.GetAttribute("href");

            // Only elements lacking both rel and href are skipped here; an element with one of
            // them goes on to the rel checks and the cache parse.
            if (string.IsNullOrEmpty(relAttribute) && string.IsNullOrEmpty(hrefAttribute))
            {
                continue;
            }

            UriSource? source = null;
            UriType? uriType = null;
            string hrefLang = null;

            // Branch order decides the UriSource: amphtml, then canonical, then alternate. An
            // alternate link with an hreflang becomes HreflangLink when IncludeHreflang is on;
            // otherwise it becomes AlternateLink if IncludeAlternate is on.
            if (_uriParserConfiguration.IncludeAmp && string.Equals(relAttribute, "amphtml", StringComparison.OrdinalIgnoreCase))
            {
                source = UriSource.AMP_HTML_Link;
                uriType = UriType.Amp;
            }
            else if (_uriParserConfiguration.IncludeCanonicals && string.Equals(relAttribute, "canonical", StringComparison.OrdinalIgnoreCase))
            {
                source = UriSource.CanonicalLinkRendered;
                uriType = UriType.Canonical;
            }
            else if (string.Equals(relAttribute, "alternate", StringComparison.OrdinalIgnoreCase))
            {
                var hreflang = element.GetAttribute("hreflang");

                if (_uriParserConfiguration.IncludeHreflang && !string.IsNullOrEmpty(hreflang))
                {
                    hrefLang = hreflang;
                    source = UriSource.HreflangLink;
                    uriType = UriType.Hreflang;
                }
                else if (_uriParserConfiguration.IncludeAlternate)
                {
                    source = UriSource.AlternateLink;
                    uriType = UriType.Alternate;
                }
            }

            // No source means the rel value is unhandled or its feature is switched off.
            if (source == null)
            {
                continue;
            }
            
            var (success, uriEntry) = _uriCache.TryParse(uriType.Value, uri, hrefAttribute);
            if (!success)
            {
                continue;
            }

            var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
            parsedUri.Source = source.Value;
            parsedUri.UriEntry = uriEntry;
            // Only hreflang results carry an expected language; it is interned so recurring codes
            // share one string.
            parsedUri.ExpectedLanguage = hrefLang != null ? InternHreflang(hrefLang) : null;
            parsedUri.DontCrawl = element.ShouldNotCrawl();
            results.Add(parsedUri);
        }
    }
  
    /// <summary>
    /// Each resource kind is scanned in turn over the same DOM, so results appear grouped: scripts,
    /// stylesheets, images, media, then pictures.
    /// </summary>
    private void ParseResources(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        ParseScripts(results, uriParserOptions, dom);
        ParseStyleSheets(results, uriParserOptions, dom);
        ParseImages(results, uriParserOptions, dom);
        ParseVideoAndAudio(results, uriParserOptions, dom);
        ParsePictures(results, uriParserOptions, dom);
    }

    // An element nested inside a <script> element is script text, not a real resource.
    private static bool HasScriptAncestor(IElement element)
    {
        for (var current = element.ParentElement; current != null; current = current.ParentElement)
        {
            if (string.Equals(current.LocalName, TagNames.Script, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Like HasScriptAncestor, but also rejects elements under &lt;noscript&gt;. Plain &lt;img&gt;
    /// tags use it so fallback images inside noscript blocks are not collected.
    /// </summary>
    private static bool HasScriptOrNoscriptAncestor(IElement element)
    {
        for (var current = element.ParentElement; current != null; current = current.ParentElement)
        {
            if (string.Equals(current.LocalName, TagNames.Script, StringComparison.OrdinalIgnoreCase)
                || string.Equals(current.LocalName, TagNames.NoScript, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void ParseImages(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        foreach (var element in dom.QuerySelectorAll("img"))
        {
            // Images that are direct children of <picture> are left to ParsePictures, which
            // chooses among the picture's sources; they are not counted twice.
            if (IsInPicture(element) || HasScriptOrNoscriptAncestor(element) || element.ShouldExclude())
            {
                continue;
            }

            ExtractAndAddImageUri(results, uriParserOptions, element);
        }

        // AMP images are identified with a custom component <amp-img>
        if (_uriParserConfiguration.IncludeAmp && dom.IsAmp())
        {
            foreach (var amp in dom.QuerySelectorAll("amp-img"))
            {
                if (HasScriptAncestor(amp) || amp.ShouldExclude())
                {
                    continue;
                }

                var src = amp.GetAttribute("src");
                if (src.IsNullOrEmpty())
                {
                    continue;
                }

                var alt = amp.GetAttribute("alt");
                AddImageParsedUri(results, uriParserOptions, src, alt, UriSource.AMPImageTag);
            }
        }
    }

    private static bool IsInPicture(IElement image)
    {
        return string.Equals(image.ParentElement?.LocalName, TagNames.Picture, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds at most one URI per image, trying candidates in priority order and stopping at the
    /// first that parses. With IncludeLazyLoadImages on, the order is data-original, then
    /// data-srcset. After that it is the picture source's srcset, the image's own srcset, src, and
    /// finally data-src.
    /// </summary>
    private void ExtractAndAddImageUri(
        UriParserResults results,
        UriParserOptions uriParserOptions,
        IElement image,
        IElement pictureSource = null)
    {
        var altText = image.GetAttribute("alt");
        var widthAttribute = ParseWidthAttribute(image.GetAttribute("width"));
        var isLazy = IsLazy(image.GetAttribute("loading"));

        if (_uriParserConfiguration.IncludeLazyLoadImages)
        {
            var dataOriginal = image.GetAttribute("data-original");
            if (dataOriginal.IsNotNullOrEmpty())
            {
                AddImageParsedUri(results, uriParserOptions, dataOriginal, altText);
                return;
            }

            // Lazy-load srcset candidates are always selected as if loading="lazy" were set, and
            // no src is offered to the selector.
            if (TryAddSrcsetCandidate(results, uriParserOptions, null, image.GetAttribute("data-srcset"),
                    image.GetAttribute("data-sizes"), widthAttribute, isLazy: true, altText))
            {
                return;
            }
        }

        var src = image.GetAttribute("src");
        // Inline data:image URIs in src are not real resources; such a src is neither offered to
        // srcset selection nor added on its own.
        var hasRealSrc = !string.IsNullOrEmpty(src) && !src.AsSpan().StartsWith("data:image".AsSpan());

        if (pictureSource != null && TryAddSrcsetCandidate(results, uriParserOptions, null, pictureSource.GetAttribute("srcset"),
                pictureSource.GetAttribute("sizes"), widthAttribute, isLazy, altText))
        {
            return;
        }

        // The image's own src is offered to the selector as a candidate alongside the srcset, but
        // only when it is a real URL.
        if (TryAddSrcsetCandidate(results, uriParserOptions, hasRealSrc ? src : null, image.GetAttribute("srcset"),
                image.GetAttribute("sizes"), widthAttribute, isLazy, altText))
        {
            return;
        }

        if (hasRealSrc && AddImageParsedUri(results, uriParserOptions, src, altText))
        {
            return;
        }

        // Last resort, used only when every earlier candidate failed; data:image values are
        // skipped here too.
        var dataSrc = image.GetAttribute("data-src");
        if (!string.IsNullOrEmpty(dataSrc) && !dataSrc.AsSpan().StartsWith("data:image".AsSpan()))
        {
            AddImageParsedUri(results, uriParserOptions, dataSrc, altText);
        }
    }

    /// <summary>
    /// Returns false when srcset is empty or the selector finds no match, so the caller falls
    /// through to the next candidate. On success the chosen URL is cut out of the srcset by the
    /// returned range and added as ImageSrcSet.
    /// </summary>
    private bool TryAddSrcsetCandidate(
        UriParserResults results,
        UriParserOptions uriParserOptions,
        string src,
        string srcset,
        string sizes,
        int widthAttribute,
        bool isLazy,
        string altText)
    {
        if (string.IsNullOrEmpty(srcset))
        {
            return false;
        }

        var srcsetSpan = srcset.AsSpan();
        if (!SrcsetSelector.TrySelect(
                (src ?? string.Empty).AsSpan(), srcsetSpan, sizes.AsSpan(), widthAttribute, isLazy,
                _uriParserConfiguration.ViewportWidth, _uriParserConfiguration.DevicePixelRatio,
                out var range, out var hasMatch) || !hasMatch)
        {
            return false;
        }

        // Span.Slice is byte-identical to the original string.Substring(start, length) and avoids
        // cloning the candidate URL before the relative-URI cache normally clones the same value.
        return AddImageParsedUri(results, uriParserOptions, srcsetSpan.Slice(range.Start.GetOffset(srcsetSpan.Length), range.End.GetOffset(srcsetSpan.Length) - range.Start.GetOffset(srcsetSpan.Length)).ToString(), altText,
            UriSource.ImageSrcSet);
    }

    /// <summary>
    /// Null or missing loading reads as an empty span and is not lazy; " LAZY " counts as lazy
    /// after trimming.
    /// </summary>
    private static bool IsLazy(string loading) =>
        loading.AsSpan().Trim().Equals("lazy".AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NumberStyles.None accepts digits only, so "300" gives 300 while "300px", " 300", "-1" or a
    /// missing attribute give 0.
    /// </summary>
    private static int ParseWidthAttribute(string width) =>
        int.TryParse(width, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Scans every &lt;link&gt; in the document, not just the head. Rel must equal "stylesheet" as
    /// a whole, ignoring case, so rel="preload" or multi-token values are skipped.
    /// </summary>
    private void ParseStyleSheets(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        var linkElements = dom.QuerySelectorAll("link");

        foreach (var linkElement in linkElements)
        {
            if (linkElement.ShouldExclude())
            {
                continue;
            }

            var rel = linkElement.GetAttribute("rel");
            if (string.IsNullOrEmpty(rel))
            {
                continue;
            }

            if (!string.Equals(rel, "stylesheet", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var url = linkElement.GetAttribute("href");
            if (string.IsNullOrEmpty(url))
            {
                continue;
            }

            AddResourceUriEntry(results, uriParserOptions, url, UriSource.StyleSheet);
        }
    }

    /// <summary>
    /// Only scripts with a src attribute are selected; inline scripts produce nothing.
    /// </summary>
    private void ParseScripts(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        foreach (var scriptElement in dom.QuerySelectorAll("script[src]"))
        {
            if (scriptElement.ShouldExclude())
            {
                continue;
            }

            var src = scriptElement.GetAttribute("src");
            AddResourceUriEntry(results, uriParserOptions, src, UriSource.Javascript);
        }
    }

    /// <summary>
    /// For each &lt;picture&gt;, only the children before the first &lt;img&gt; are examined, and
    /// the first usable &lt;source&gt; among them is passed along with that image. Sources after
    /// the image are ignored, and a picture with no image child, or an excluded one, adds nothing.
    /// </summary>
    private void ParsePictures(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        foreach (var picture in dom.QuerySelectorAll("picture"))
        {
            if (HasScriptAncestor(picture) || picture.ShouldExclude())
            {
                continue;
            }

            IElement selectedSource = null;
            IElement fallbackImage = null;

            foreach (var child in picture.Children)
            {
                if (string.Equals(child.LocalName, TagNames.Img, StringComparison.OrdinalIgnoreCase))
                {
                    fallbackImage = child;
                    break;
                }

                if (selectedSource == null && IsUsablePictureSource(child, uriParserOptions.Uri))
                {
                    selectedSource = child;
                }
            }

            if (fallbackImage == null || fallbackImage.ShouldExclude())
            {
                continue;
            }

            ExtractAndAddImageUri(results, uriParserOptions, fallbackImage, selectedSource);
        }
    }

    /// <summary>
    /// A source qualifies only if it is a &lt;source&gt; element and is not excluded. Its srcset
    /// must yield a selection, its media must be understood and match the configured viewport, and
    /// its type must be empty or one of DecodableImageTypes.
    /// </summary>
    private bool IsUsablePictureSource(IElement source, Uri pageUri)
    {
        if (!string.Equals(source.LocalName, TagNames.Source, StringComparison.OrdinalIgnoreCase) || source.ShouldExclude())
        {
            return false;
        }

        var srcset = source.GetAttribute("srcset");
        if (string.IsNullOrEmpty(srcset) || !SrcsetSelector.TrySelect(
                ReadOnlySpan<char>.Empty, srcset.AsSpan(), source.GetAttribute("sizes").AsSpan(),
                0, false, _uriParserConfiguration.ViewportWidth, _uriParserConfiguration.DevicePixelRatio,
                out _, out _))
        {
            return false;
        }

        var media = source.GetAttribute("media");
        // Media the selector cannot evaluate is logged at Debug and treated the same as media that
        // does not match.
        if (!SrcsetSelector.TryMatchMedia(media.AsSpan(), _uriParserConfiguration.ViewportWidth, out var matchesSupportedMedia))
        {
            _logger.Debug(
                "Unsupported picture source media {Media} treated as not matching on {Url}",
                media, pageUri.AbsoluteUri);

            return false;
        }

        if (!matchesSupportedMedia)
        {
            return false;
        }

        var type = source.GetAttribute("type").AsSpan().Trim();
        if (type.IsEmpty)
        {
            return true;
        }

        foreach (var decodableType in DecodableImageTypes)
        {
            if (type.Equals(decodableType.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Selects every &lt;source&gt; element and classifies it by its parent's NodeName, compared
    /// ordinally against lowercase names. Sources under any other parent, for example
    /// &lt;picture&gt;, add nothing here.
    /// </summary>
    private void ParseVideoAndAudio(UriParserResults results, UriParserOptions uriParserOptions, IQueryableHtmlDocument dom)
    {
        var sourceElements = dom.QuerySelectorAll("source");   // This will catch video and audio tags

        var isAmp = dom.IsAmp() && _uriParserConfiguration.IncludeAmp;

        // Process each element
        foreach (var element in sourceElements)
        {
            // Source elements embedded inside a <script> body are script-text payload, not real resources.
            if (HasScriptAncestor(element) || element.ShouldExclude())
            {
                continue;
            }

            if (string.IsNullOrEmpty(element.Parent?.NodeName))
            {
                continue;
            }

            // When the source has no src, the parent's src is used instead, for example <video
            // src="a.mp4"><source></video>.
            var url = element.GetAttribute("src");
            if (string.IsNullOrEmpty(url))
            {
                url = element.ParentElement?.GetAttribute("src");
            }

            if (string.IsNullOrEmpty(url))
            {
                continue;
            }

            if (string.Equals(element.Parent?.NodeName, "video", StringComparison.Ordinal))
            {
                AddResourceUriEntry(results, uriParserOptions, url, UriSource.VideoTag);
            }
            else if (string.Equals(element.Parent?.NodeName, "audio", StringComparison.Ordinal))
            {
                AddResourceUriEntry(results, uriParserOptions, url, UriSource.AudioTag);
            }
            else if (string.Equals(element.Parent?.NodeName, "amp-video", StringComparison.Ordinal) && isAmp)
            {
                AddResourceUriEntry(results, uriParserOptions, url, UriSource.AMPVideoTag);
            }
            else if (string.Equals(element.Parent?.NodeName, "amp-audio", StringComparison.Ordinal) && isAmp)
            {
                AddResourceUriEntry(results, uriParserOptions, url, UriSource.AMPAudioTag);
            }
        }
    }
          
    /// <summary>
    /// Resolves a resource URL and records it. Paths not starting with "/" or http(s) use BaseUri,
    /// so "img/a.png" follows the &lt;base href&gt;. A URL starting with "//" is resolved against
    /// the page Uri and flagged protocol-relative.
    /// </summary>
    private void AddResourceUriEntry(UriParserResults results, UriParserOptions uriParserOptions, string url, UriSource source)
    {
        var uri = ShouldUseBaseUri(url.AsSpan()) ? uriParserOptions.BaseUri : uriParserOptions.Uri;
            
        var (success, uriEntry) = _uriCache.TryParse(UriType.Resource, uri, url);
        if (success)
        {
            var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
            parsedUri.Source = source;
            parsedUri.UriEntry = uriEntry;
            if (url.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                parsedUri.IsProtocolRelative = true;
            }
            results.Add(parsedUri);
        }
    }

    /// <summary>
    /// Same resolution rules as AddResourceUriEntry, but records the alt text and reports success.
    /// Callers in ExtractAndAddImageUri rely on the return value to decide whether to try the next
    /// candidate.
    /// </summary>
    private bool AddImageParsedUri(UriParserResults results, UriParserOptions uriParserOptions, string src, string altText, UriSource source = UriSource.ImageTag)
    {
        if (string.IsNullOrEmpty(src))
        {
            return false;
        }

        var tryUri = ShouldUseBaseUri(src.AsSpan()) ? uriParserOptions.BaseUri : uriParserOptions.Uri;

        var (success, uriEntry) = _uriCache.TryParse(UriType.Resource, tryUri, src);
        if (success)
        {
            var parsedUri = ObjectPoolRegistry.ParsedUriPool.Get();
            parsedUri.Source = source;
            parsedUri.UriEntry = uriEntry;
            if (src.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                parsedUri.IsProtocolRelative = true;
            }
            parsedUri.Text = altText;

            results.Add(parsedUri);
            return true;
        }

        return false;
    }
    /// <summary>
    /// Builds the literal pattern rel="canonical" used when scanning Link header entries.
    /// </summary>
    private static char[] InitHttpHeaderCanonicalChars()
    {
        return ['r', 'e', 'l', '=', '\"', 'c', 'a', 'n', 'o', 'n', 'i', 'c', 'a', 'l', '\"'];
    }

    /// <summary>
    /// Builds the literal pattern rel="alternate"; it is required for both hreflang and media
    /// alternates.
    /// </summary>
    private static char[] InitHttpHeaderAlternateChars()
    {
        return ['r', 'e', 'l', '=', '\"', 'a', 'l', 't', 'e', 'r', 'n', 'a', 't', 'e', '\"'];
    }

    /// <summary>
    /// Builds the literal pattern rel="next" for pagination.
    /// </summary>
    private static char[] InitHttpHeaderRelNextChars()
    {
        return ['r', 'e', 'l', '=', '\"', 'n', 'e', 'x', 't', '\"'];
    }

    /// <summary>
    /// Builds the literal pattern rel="prev" for pagination.
    /// </summary>
    private static char[] InitHttpHeaderRelPrevChars()
    {
        return ['r', 'e', 'l', '=', '\"', 'p', 'r', 'e', 'v', '\"'];
    }

    /// <summary>
    /// Builds the literal pattern media=; an alternate entry needs it to become
    /// AlternateHTTPHeader.
    /// </summary>
    private static char[] InitHttpHeaderMediaChars()
    {
        return ['m', 'e', 'd', 'i', 'a', '='];
    }

    /// <summary>
    /// Builds the pattern hreflang=" with its opening quote, so the language value starts right
    /// after the match.
    /// </summary>
    private static char[] InitHttpHeaderHreflangChars()
    {
        return ['h', 'r', 'e', 'f', 'l', 'a', 'n', 'g', '=', '\"'];
    }

    public static bool ShouldUseBaseUri(ReadOnlySpan<char> url)
    {
        return !url.StartsWith("/", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }
}
