using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Dalrotix.Core.Content;
using Dalrotix.Core.Html;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Common.Utilities;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.Dom.Attributes;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.HtmlParser.Css;
using Dalrotix.HtmlParser.Util;
using Dalrotix.HtmlParser.Util.Constants;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.Links;

/// <summary>
/// Parses HTML documents to extract and analyze hyperlinks, including internal/external classification,
/// SEO attributes (nofollow, sponsored, UGC), anchor text, and location on page.
/// Used by the website auditor to build link graphs for crawl analysis.
/// </summary>
/// <remarks>
/// <see cref="IdentifyJavascriptLinks"/> calls <see cref="HtmlLinks.Clear"/> on the response
/// <see cref="HtmlLinks"/> instance it is handed.
/// </remarks>
public sealed class HtmlLinkParser
{
    const string AnchorFailedTemplate = "Error parsing anchor pointing to {Href} on {Url}";

    readonly HtmlLinkParserOptions _htmlLinkParserOptions;
    readonly SchemelessUriDetector _schemelessUriDetector;

    string _anchorSelector;

    const int MaxHtmlNodeHashCapacity = 1_000_000;
    volatile int _htmlNodeHashesCount;

    // Per-thread scratch reused by CollectAncestorsIntoScratch to avoid allocating and growing a fresh
    // List<IElement> (4-element default capacity, doubling growth) for every child-element anchor.
    // The scratch contents are only valid until the matching BuildPathAndGetLocation call returns and
    // its finally block clears it; callers must not hold or iterate the returned list elsewhere.
    [ThreadStatic]
    static List<IElement> _ancestorScratch;

    // Debug-only reentrancy guard: the scratch is only valid between one CollectAncestorsIntoScratch
    // call and its BuildPathAndGetLocation consumer (and a Clear() in that consumer's finally block).
    // Anything that awaits, yields, or re-enters link-parse code on the same thread before that consumer
    // finishes would let a sibling call clobber, export through, or double-consume the shared list.
    // Tracked per thread so cross-thread use of this class stays safe. The checks are compiled out of release builds.
    [ThreadStatic]
    static bool _ancestorScratchInUse;

    public void Clear()
    {
        _htmlNodeHashes.Clear();
        Interlocked.Exchange(ref _htmlNodeHashesCount, 0);
    }

    static ReadOnlySpan<char> NofollowChars => "nofollow".AsSpan();
    static ReadOnlySpan<char> SponsoredChars => "sponsored".AsSpan();
    static ReadOnlySpan<char> UgcChars => "ugc".AsSpan();

    static ReadOnlySpan<char> BreadChars => "bread".AsSpan();
    static ReadOnlySpan<char> CrumbChars => "crumb".AsSpan();

    static ReadOnlySpan<char> AsideChars => "aside".AsSpan();
    static ReadOnlySpan<char> SidebarChars => "sidebar".AsSpan();

    static ReadOnlySpan<char> ContainerChars => "container".AsSpan();
    static ReadOnlySpan<char> WrapChars => "wrap".AsSpan();

    static ReadOnlySpan<char> HeadChars => "head".AsSpan();
    static ReadOnlySpan<char> FootChars => "foot".AsSpan();

    static ReadOnlySpan<char> MenuChars => "menu".AsSpan();
    static ReadOnlySpan<char> NavChars => "nav".AsSpan();
    static ReadOnlySpan<char> UrlChars => "url".AsSpan();
    static ReadOnlySpan<char> LinkChars => "link".AsSpan();
    static ReadOnlySpan<char> FilterChars => "filter".AsSpan();
    static ReadOnlySpan<char> ListChars => "list".AsSpan();
    static ReadOnlySpan<char> SearchChars => "search".AsSpan();
    static ReadOnlySpan<char> FeatureChars => "feature".AsSpan();
    static ReadOnlySpan<char> BannerChars => "banner".AsSpan();
    static ReadOnlySpan<char> WidgetChars => "widget".AsSpan();
    static ReadOnlySpan<char> BreadcrumbChars => "breadcrumb".AsSpan();
    static ReadOnlySpan<char> NavigationChars => "navigation".AsSpan();
    static ReadOnlySpan<char> HeaderChars => "header".AsSpan();
    static ReadOnlySpan<char> FooterChars => "footer".AsSpan();

    static ReadOnlySpan<char> ImgChars => "img".AsSpan();

    readonly ConcurrentDictionary<long, LinkLocation> _htmlNodeHashes = new();

    internal HtmlLinkParser(HtmlLinkParserOptions htmlLinkParserOptions)
    {
        _htmlLinkParserOptions = htmlLinkParserOptions;
        _schemelessUriDetector = htmlLinkParserOptions.SchemelessUriDetector ?? SchemelessUriDetector.Default;

        if (string.IsNullOrEmpty(htmlLinkParserOptions.ExcludedLinkCombinedSelector))
        {
            _anchorSelector = "a:not(script a)";
            return;
        }

        _anchorSelector = htmlLinkParserOptions.ExcludedLinkCombinedSelector;
    }

    /// <summary>
    /// Convenience entry point that assumes both page url and base url are the same.
    /// </summary>
    /// <returns></returns>
    public HtmlLinks Parse(Uri pageUri, IQueryableHtmlDocument document, bool collectBookmarks, long currentPageUriHash = 0)
    {
        if (currentPageUriHash == 0)
        {
            currentPageUriHash = UriHelper.UriHash(pageUri, includeFragment: false);
        }

        return ParseHtml(currentPageUriHash, pageUri: pageUri, baseUri: pageUri, document, collectBookmarks);
    }

    public HtmlLinks Parse(UriParserOptions uriParserOptions, IQueryableHtmlDocument document, bool collectBookmarks, long currentPageUriHash = 0)
    {
        if (currentPageUriHash == 0)
        {
            currentPageUriHash = UriHelper.UriHash(uriParserOptions.Uri, includeFragment: false);
        }

        return ParseHtml(currentPageUriHash, pageUri: uriParserOptions.Uri, baseUri: uriParserOptions.BaseUri, document, collectBookmarks);
    }

    HtmlLinks ParseHtml(long currentPageUriHash, Uri pageUri, Uri baseUri, IQueryableHtmlDocument document, bool collectBookmarks)
    {
        var htmlLinks = ObjectPoolRegistry.HtmlLinksPool.Get();

        if (document is null)
        {
            return htmlLinks;
        }

        IHtmlCollection<IElement> anchors;

        try
        {
            anchors = document.QuerySelectorAll(_anchorSelector);
        }
        catch (Exception ex) when (!string.Equals(_anchorSelector, "a:not(script a)", StringComparison.Ordinal))
        {
            // Selector was validated at construction; invalid selectors are rejected in CrawlSettings setter,
            // but this catch also protects against programmatic settings override changes after validation.
            _htmlLinkParserOptions.Logger?.Warning(
                ex,
                "Invalid CSS selector for excluded link DOM containers: {Selector}. Link exclusion will be disabled.",
                _anchorSelector);
            _anchorSelector = "a:not(script a)";
            anchors = document.QuerySelectorAll(_anchorSelector);
        }
        HashSet<string> elementsWithId = null;
        var elementsWithIdInited = false;

        Exception lastException = null;
        var capturedLinks = 0;
        var maxLinksToCapture = _htmlLinkParserOptions.MaxLinksToProcess;

        foreach (var anchor in anchors)
        {
            if (maxLinksToCapture > 0 && capturedLinks >= maxLinksToCapture)
            {
                break;
            }

            if (anchor.ShouldExclude())
            {
                continue;
            }

            Link link = null;

            try
            {
                CheckForOnclickWithUrl(anchor, htmlLinks);

                var rawHref = anchor.GetAttribute("href");

                if (string.IsNullOrEmpty(rawHref))
                {
                    if (anchor.HasAttribute("href"))
                    {
                        htmlLinks.AnchorsWithEmptyHref++;
                    }

                    // No link to capture (believe we need this to treat empty href and no href?)
                    continue;
                }

                ReadOnlySpan<char> hrefSpan = rawHref.AsSpan().Trim();

                if (!UriHelper.IsCrawlableUrl(hrefSpan))
                {
                    // Not going to report this.
                    continue;
                }

                // Hyperlinks parse as links; the cache keeps an href with a fragment apart from the
                // same href without one.
                UriType uriType = UriType.Link;

                var useBaseUri = Dalrotix.Core.Uris.UriParser.ShouldUseBaseUri(hrefSpan);

                // Schemeless absolute hrefs are not resolved against the page or base URI.
                var isSchemelessAuthorityHref = useBaseUri && _schemelessUriDetector.IsSchemelessAbsolute(hrefSpan);

                var hasMatch = false;
                UriEntry entry = null;
                if (!isSchemelessAuthorityHref)
                {
                    var urlToUse = useBaseUri ? baseUri : pageUri;
                    (hasMatch, entry) = _htmlLinkParserOptions.UriCache.TryParse(uriType, urlToUse, rawHref);
                }

                var looksHttp = hasMatch && UriHelper.IsHttpProtocol(entry.Uri);

                if (!hasMatch || entry?.Uri is null || !looksHttp)
                {
                    link = ObjectPoolRegistry.LinkPool.Get();

                    link.ParentUrlHash = currentPageUriHash;
                    link.ReferringUrl = UriHelper.OriginalUrl(pageUri);
                    link.Href = rawHref;
                    link.DontCrawl = true;
                    link.IsInternal = true;

                    if (entry?.Uri is not null)
                    {
                        // This is the case where we have a URI but it doesn't have an HTTP protocol
                        link.Href = entry.OriginalUrl;
                        link.Uri = entry.Uri;
                        link.HrefHash = entry.UriHash;
                        link.IsInternal = entry.IsInternal;
                        link.UriEntry = entry;

                        if (entry.Uri.IsUnc || entry.Uri.IsFile)
                        {
                            // File path - we add to htmlLinks to have an accurate count of AnchorsWithLocalFile,
                            // but we'll leave the link to be flagged in the LocalFilePageScanner
                            htmlLinks.AnchorsWithLocalFile++;
                            link.IsFilePath = true;
                        }

                        if (!looksHttp)
                        {
                            htmlLinks.AnchorsPointToNoHttpProtocol++;
                        }
                    }

                    if (link.IsFilePath == null)
                    {
                        link.IsMalformed = true;
                        htmlLinks.AnchorsWithMalformedHref++;
                    }

                    SetRelAttributeData(anchor, link);
                    SetAnchorTextOrImageAltText(anchor, link, htmlLinks);

                    if (link.HrefHash == 0)
                    {
                        link.HrefHash = StringHasher.Hash(rawHref);
                    }

                    if (_htmlLinkParserOptions.IncludeLinkLocation)
                    {
                        SetLocationAndHtmlNodeHash(anchor, link);
                    }

                    htmlLinks.Links.Add(link);
                    link = null;
                    capturedLinks++;
                    continue;
                }

                if (!_htmlLinkParserOptions.IncludePageResourceLinks && entry.Uri.HasResourceExtension())
                {
                    // Not counting this link
                    continue;
                }

                if (entry.IsSubdomain && !_htmlLinkParserOptions.UriCache.IsSubdomainAllowed(entry))
                {
                    // Exclude subdomains that don't match our domain & path list
                    continue;
                }

                if (!entry.IsInternal && !entry.IsSubdomain && !_htmlLinkParserOptions.IncludeExternalLinks)
                {
                    // Not counting this link
                    continue;
                }

                // Add link / anchor data to our HtmlLinks collection
                var linkObj = ObjectPoolRegistry.LinkPool.Get();
                link = linkObj;

                linkObj.ReferringUrl = UriHelper.OriginalUrl(pageUri);
                linkObj.ParentUrlHash = currentPageUriHash;
                linkObj.HrefHash = entry.UriHash;
                linkObj.Href = entry.OriginalUrl;
                linkObj.IsInternal = entry.IsInternal;
                linkObj.Uri = entry.Uri;
                linkObj.UriEntry = entry;

                if (collectBookmarks && linkObj.IsInternal && entry.HasFragment && entry.Self)
                {
                    linkObj.ContainsBookmark = true;
                    linkObj.BookmarkToSelf = true;
                    linkObj.Bookmark = entry.Fragment;

                    htmlLinks.AnchorsWithBookmarks++;

                    // Only build / fetch element Ids the 1st time we need it
                    if (!elementsWithIdInited)
                    {
                        elementsWithIdInited = true;
                        elementsWithId = BuildElementsWithIdHashSet(document);
                    }

                    linkObj.BookmarkFound = elementsWithId != null && elementsWithId.Count > 0 && elementsWithId.Contains(linkObj.Bookmark);

                    if (linkObj.BookmarkFound == false)
                    {
                        htmlLinks.BrokenBookmarks++;
                    }
                }

                if (linkObj.IsInternal && linkObj.HrefHash == currentPageUriHash && linkObj.BookmarkToSelf == false)
                {
                    // Don't add bookmark to self
                    link = null;
                    linkObj.Reset();
                    ObjectPoolRegistry.LinkPool.Return(linkObj);
                    continue;
                }

                if (linkObj.IsInternal && linkObj.ContainsBookmark == true)
                {
                    // All links to pages must also include a bookmark so don't want to crawl here
                    linkObj.DontCrawl = true;
                }

                SetRelAttributeData(anchor, link);
                SetAnchorTextOrImageAltText(anchor, link, htmlLinks);

                if (_htmlLinkParserOptions.IncludeLinkLocation)
                {
                    SetLocationAndHtmlNodeHash(anchor, link);
                }

                if (!linkObj.IsInternal && !entry.IsSubdomain && IsSocialDomain(linkObj.Uri))
                {
                    linkObj.DontCrawl = true;
                }

                if (_htmlLinkParserOptions.NonDescriptiveWords.Count > 0 &&
                    !string.IsNullOrEmpty(linkObj.AnchorText) &&
                    linkObj.IsNofollow == false &&
                    _htmlLinkParserOptions.NonDescriptiveWords.Contains(linkObj.AnchorText))
                {
                    linkObj.NonDescriptiveText = true;
                    htmlLinks.AnchorsWithNonDescriptiveText++;
                }

                // Check for 'www.example.com@1.2.3.w8e'
                if (!string.IsNullOrEmpty(linkObj.Uri.UserInfo))
                {
                    htmlLinks.AnchorsWithUsernameAndPasswordInUrl++;
                    linkObj.DontCrawl = true;
                }

                // Testing for loopback address to ensure that we don't go looking for crawler.html on the real server
                if (!linkObj.IsInternal && linkObj.Uri.IsLoopback)
                {
                    linkObj.DontCrawl = true;
                    linkObj.IsLocal = true;
                    htmlLinks.AnchorsWithLocalHost++;
                }

                linkObj.IsHttps = linkObj.DontCrawl is false && linkObj.IsLocal == false && UriHelper.IsHttps(linkObj.Uri);

                // Add link and back up
                if (!linkObj.DontCrawl)
                {
                    // Might still not crawl if attribute data exclusion is set
                    if (anchor.ShouldNotCrawl())
                    {
                        linkObj.DontCrawl = true;
                    }
                }

                htmlLinks.Links.Add(linkObj);
                link = null;
                capturedLinks++;
            }
            catch (Exception ex)
            {
                if (link is not null)
                {
                    // Return this partially data populated object to the pool
                    link.Reset();
                    ObjectPoolRegistry.LinkPool.Return(link);
                }

                lastException ??= ex;

                var logger = _htmlLinkParserOptions.Logger;
                if (logger is not null &&
                    _htmlLinkParserOptions.RepeatedEvents.ShouldLog(logger, AnchorFailedTemplate, ex))
                {
                    logger.Warning(ex, AnchorFailedTemplate, anchor.GetAttribute("href"), pageUri.AbsoluteUri);
                }
            }
        }

        return htmlLinks;
    }

    public static HashSet<string> BuildElementsWithIdHashSet(IQueryableHtmlDocument document)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);

        var elementsWithIdCollection = document.QuerySelectorAll("body [id]");

        if (elementsWithIdCollection is null)
        {
            // Can't call .Length because might be null
            return set;
        }

        foreach (var elWithId in elementsWithIdCollection)
        {
            var elId = elWithId.Id;

            if (!string.IsNullOrEmpty(elId))
            {
                set.Add(elId.ReplaceLineEndings().Replace(@"\n", ""));
            }
        }

        return set;
    }

    internal static void IdentifyJavascriptLinks(HtmlLinks renderedLinks, HtmlLinks responseLinks, UrlResource urlResource)
    {
        urlResource.OutgoingJavaScriptLinkCount = 0;
        urlResource.OutgoingResponseLinkCount = 0;
        urlResource.OutgoingInternalJavaScriptLinkCount = 0;
        urlResource.OutgoingInternalResponseLinkCount = 0;
        urlResource.OutgoingExternalJavaScriptLinkCount = 0;
        urlResource.OutgoingExternalResponseLinkCount = 0;

        if (renderedLinks is null || responseLinks is null)
        {
            // Can't do anything
            return;
        }

        if (responseLinks.Links is null || responseLinks.Links.Count == 0)
        {
            // Can't do anything
            return;
        }

        if (renderedLinks.Links is null || renderedLinks.Links.Count == 0)
        {
            // Nothing rendered == no JS?
            return;
        }

        urlResource.OutgoingResponseLinkCount = responseLinks.Links.Count(l => !(l.HrefHash == urlResource.UrlHash));
        urlResource.OutgoingInternalResponseLinkCount = responseLinks.Links.Count(l => l.HrefHash != urlResource.UrlHash && l.IsInternal);
        urlResource.OutgoingExternalResponseLinkCount = responseLinks.Links.Count(l => l.HrefHash != urlResource.UrlHash && !l.IsInternal);

        var renderedLinkMismatchCount = 0;

        foreach (var link in renderedLinks.Links)
        {
            // Ignore self = self
            if (link.HrefHash == urlResource.UrlHash)
            {
                continue;
            }

            // If the link is not present in the original response, we have two options
            if (!responseLinks.Links.Any(l => l.HrefHash == link.HrefHash))
            {
                // Link wasn't present, but is present now after render
                link.IsJavaScript = JavaScriptLinkStatus.Created;
                urlResource.OutgoingJavaScriptLinkCount = urlResource.OutgoingJavaScriptLinkCount + 1;
                urlResource.OutgoingInternalJavaScriptLinkCount = urlResource.OutgoingInternalJavaScriptLinkCount + (link.IsInternal ? 1 : 0);
                urlResource.OutgoingExternalJavaScriptLinkCount = urlResource.OutgoingExternalJavaScriptLinkCount + (!link.IsInternal ? 1 : 0);
                continue;
            }

            if (responseLinks.Links.Any(l => l.HrefHash == link.HrefHash && string.Equals(l.AnchorText, link.AnchorText, StringComparison.Ordinal)))
            {
                // Matching hash, matching anchor text, no change
                continue;
            }

            // Must match by hash but with a modified anchor text.
            renderedLinkMismatchCount += 1;
            link.IsJavaScript = JavaScriptLinkStatus.Modified;
        }

        if (urlResource.OutgoingJavaScriptLinkCount > 0)
        {
            urlResource.OutgoingLinkRenderStatus = RenderedStatus.Created;
        }
        else
        {
            var renderedLinksTotal = renderedLinks.Links.Count(l => !(l.HrefHash == urlResource.UrlHash));

            if (renderedLinksTotal < urlResource.OutgoingResponseLinkCount)
            {
                urlResource.OutgoingLinkRenderStatus = RenderedStatus.Deleted;
            }
            else if (renderedLinksTotal == urlResource.OutgoingResponseLinkCount)
            {
                // Now check to see if anything changed
                if (renderedLinkMismatchCount > 0)
                {
                    urlResource.OutgoingLinkRenderStatus = RenderedStatus.Modified;
                }
                else
                {
                    urlResource.OutgoingLinkRenderStatus = RenderedStatus.NoChange;
                }
            }
        }

        responseLinks.Clear();
    }

    static readonly HashSet<string> SocialDomains = InitSocialDomains();

    static HashSet<string> InitSocialDomains()
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "x.com",
            "www.x.com",
            "www.twitter.com",
            "twitter.com",
            "youtube.com",
            "www.youtube.com",
            "facebook.com",
            "www.facebook.com",
            "instagram.com",
            "www.instagram.com",
            "pinterest.com",
            "www.pinterest.com",
            "google.com",
            "www.google.com",
            "tiktok.com",
            "www.tiktok.com",
            "linkedin.com",
            "www.linkedin.com",
            "reddit.com",
            "www.reddit.com",
            "tiktok.com",
            "www.tiktok.com"
        };
    }

    static bool IsSocialDomain(Uri uri) => SocialDomains.Contains(uri.Host);

    static void CheckForOnclickWithUrl(IElement anchor, HtmlLinks results)
    {
        var onclick = anchor.GetAttribute("onclick");

        if (string.IsNullOrEmpty(onclick))
        {
            return;
        }

        if (UriHelper.IsHttpProtocol(onclick.AsSpan()))
        {
            results.AnchorsWithUrlInOnclickAttribute++;
        }
    }

    static void SetRelAttributeData(IElement anchor, Link link)
    {
        var relAttribute = anchor.GetAttribute("rel");

        if (string.IsNullOrEmpty(relAttribute))
        {
            return;
        }

        var relAttributeSpan = relAttribute.AsSpan();

        link.IsRelNofollow = relAttributeSpan.IndexOf(NofollowChars, StringComparison.OrdinalIgnoreCase) > -1;
        link.IsSponsored = relAttributeSpan.IndexOf(SponsoredChars, StringComparison.OrdinalIgnoreCase) > -1;
        link.IsUgc = relAttributeSpan.IndexOf(UgcChars, StringComparison.OrdinalIgnoreCase) > -1;
        link.IsNofollow = link.IsRelNofollow == true || link.IsUgc == true || link.IsSponsored == true;
    }

    void SetLocationAndHtmlNodeHash(IElement anchor, Link link)
    {
        var cssSelectorBuilder = new CssSelectorBuilder(anchor, true, true, true);
        link.CssPath = cssSelectorBuilder.ToString();

        long hash = _htmlLinkParserOptions.UseFastHashing
            ? link.BuildHashesFast(anchor, link.CssPath)
            : link.BuildHashes(anchor.GetAncestors().Reverse());

        var locationSettings = _htmlLinkParserOptions.HtmlLinkLocationSettings;

        if (locationSettings.HasCustomSelectors() && HtmlLinkLocationSettings.TryResolveArea(anchor, locationSettings, out var matchedArea))
        {
            link.Location = matchedArea;
            return;
        }

        if (_htmlNodeHashes.TryGetValue(hash, out var knownLocation))
        {
            link.Location = knownLocation;
            return;
        }

        BuildPathAndGetLocation(CollectAncestorsIntoScratch(anchor), link);

        link.Location ??= LinkLocation.Content;

        if (_htmlNodeHashesCount < MaxHtmlNodeHashCapacity && _htmlNodeHashes.TryAdd(hash, link.Location.Value))
        {
            Interlocked.Increment(ref _htmlNodeHashesCount);
        }
    }

    void SetAnchorTextOrImageAltText(IElement anchor, Link link, HtmlLinks results)
    {
        // NOTE - We want the actual visible text, need to parse this to remove tabs / whitespace etc
        var anchorText = anchor.TextContent;
        var anchorAsSpan = anchorText.AsSpan().Trim();

        link.IsImage = false;

        // If no anchor text, look for image alt text
        if (anchorAsSpan.Length == 0)
        {
            link.IsImage = GetImageAltText(anchor, out var altText);

            if (link.IsImage == true && altText?.Length > 0)
            {
                anchorText = altText;
                anchorAsSpan = altText.AsSpan();
            }
            else
            {
                // Array list and concat the child nodes
                anchorText = BuildAnchorTextFromChildrenElements(anchor);
                anchorAsSpan = anchorText.AsSpan();
            }
        }

        // If no anchor text still, note it against the HTML discoveries
        // (note, this includes blank words as our tests have shown, i.e. whitespace)
        if (anchorAsSpan.Length == 0)
        {
            // Warn on this
            if (link.IsImage == true)
            {
                results.ImageAnchorsWithNoAltText++;
            }
            else
            {
                results.AnchorsWithNoText++;
            }
            return;
        }

        string finalAnchorText;

        if (anchorText.Length == anchorAsSpan.Length && !anchorAsSpan.ContainsReplaceableWhiteSpace())
        {
            // No comparable whitespace characters to replace
            finalAnchorText = anchorText;
        }
        else
        {
            finalAnchorText = anchorAsSpan.RemoveSuperfluousWhiteSpace();
        }

        if (finalAnchorText.Length <= 0)
        {
            // We tested for whitespace above so this shouldn't happen very often
            return;
        }

        link.Words = WordCount(finalAnchorText.AsSpan());
        link.AnchorText = finalAnchorText;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    static void AssertAncestorScratchNotInUse()
    {
        if (_ancestorScratchInUse)
        {
            // A previous CollectAncestorsIntoScratch on this thread was not consumed by a matching
            // BuildPathAndGetLocation before this one ran (for example an await/yield or a nested
            // link-parse re-entered on the same thread), which would let the later call silently
            // clobber the earlier one's data and double-consume the shared list.
            throw new InvalidOperationException(
                "Reentrant use of the thread-static ancestor scratch: a previous collection was not " +
                "consumed before this one started. The scratch contract forbids await/yield or nested " +
                "link parsing between CollectAncestorsIntoScratch and BuildPathAndGetLocation.");
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    static void MarkAncestorScratchInUse()
    {
        _ancestorScratchInUse = true;
    }

    [System.Diagnostics.Conditional("DEBUG")]
    static void MarkAncestorScratchReleased()
    {
        _ancestorScratchInUse = false;
    }

    /// <summary>
    /// Same outputs and order as <c>GetPredecessors()</c> — nearest ancestor first — without the
    /// enumerator's per-step <c>Parent is TElement</c> check, <c>ToArray</c> copy, or per-call
    /// <c>List</c> allocation/growth. The parser walks this set once, so it can be read directly
    /// from the reused per-thread scratch list instead of going through the reallocating iterator.
    /// </summary>
    /// <remarks>
    /// The returned per-thread scratch list is only valid until the matching
    /// <c>BuildPathAndGetLocation</c> call returns: its <c>finally</c> block calls <c>Clear()</c>
    /// before returning, so nothing returned here may be read after that call completes or held onto.
    /// No await/yield or nested <c>HtmlLinkParser</c> re-entry is permitted on this thread between a
    /// collection and its matching consumer (enforced in debug builds by the reentrancy guard).
    /// </remarks>
    static List<IElement> CollectAncestorsIntoScratch(IElement anchor)
    {
        AssertAncestorScratchNotInUse();

        var scratch = _ancestorScratch;
        if (scratch is null)
        {
            // 32 elements comfortably covers typical nearest-first page ancestry; the list still
            // grows if a page is deeper, and the per-thread reuse amortizes that to once per thread.
            scratch = new List<IElement>(32);
            _ancestorScratch = scratch;
        }

        scratch.Clear();

        for (var node = anchor.ParentElement; node is not null; node = node.ParentElement)
        {
            scratch.Add(node);
        }

        MarkAncestorScratchInUse();
        return scratch;
    }

    /// <summary>
    /// Walks the predecessors of an anchor (nearest first, see <see cref="CollectAncestorsIntoScratch"/>),
    /// then clears the shared scratch before returning.
    /// </summary>
    /// <remarks>
    /// Takes ownership of <paramref name="ancestorsNearestFirst"/> and clears it in a
    /// <c>try/finally</c> on every exit path from <see cref="BuildPathAndGetLocationCore"/> — including
    /// the early <c>return</c> taken once a <see cref="Link.Location"/> is determined — so the per-thread
    /// <see cref="_ancestorScratch"/> list never leaks stale matcher state into a later anchor and never
    /// retains element references past this call. Callers must not read the list after calling this
    /// method, and no await/yield or nested link parse may run on this thread between
    /// <see cref="CollectAncestorsIntoScratch"/> and this method (enforced in debug builds).
    /// </remarks>
    static void BuildPathAndGetLocation(List<IElement> ancestorsNearestFirst, Link link)
    {
        try
        {
            BuildPathAndGetLocationCore(ancestorsNearestFirst, link);
        }
        finally
        {
            ancestorsNearestFirst.Clear();
            MarkAncestorScratchReleased();
        }
    }

    static void BuildPathAndGetLocationCore(List<IElement> ancestorsNearestFirst, Link link)
    {
        var isNav = false;
        var isHeader = false;
        var isFooter = false;
        var isAside = false;
        var isBreadcrumb = false;

        // The ancestors arrive nearest-first and we have to walk them in reverse (farthest-first)
        // order, so read each set element straight off the realized list by index.
        for (var i = ancestorsNearestFirst.Count - 1; i >= 0; i--)
        {
            var node = ancestorsNearestFirst[i];

            if (node.NodeType == NodeType.Element && node.NodeName is "html" or "body" or null)
            {
                continue;
            }

            if (link.Location is not null)
            {
                break;
            }

            var id = node.GetAttribute("id");
            var hasId = id is not null;

            var className = node.GetAttribute("class");
            var hasClass = className is not null;

            if (!link.Location.HasValue)
            {
                var ariaLabel = node.GetAttribute("aria-label");
                var hasAriaLabel = ariaLabel is not null;

                var role = node.GetAttribute("role");
                var hasRole = role is not null;

                if (hasClass)
                {
                    ReadOnlySpan<char> classAsSpan = className.AsSpan();

                    if (classAsSpan.IndexOf(BreadChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(CrumbChars, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isBreadcrumb = true;
                        break;
                    }

                    if (classAsSpan.IndexOf(AsideChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(SidebarChars, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (classAsSpan.IndexOf(ContainerChars, StringComparison.OrdinalIgnoreCase) == -1
                            && classAsSpan.IndexOf(WrapChars, StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            isAside = true;
                            break;
                        }
                    }

                    if (classAsSpan.IndexOf(HeadChars, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isHeader = true;
                        isNav = true;
                        break;
                    }

                    if (classAsSpan.IndexOf(FootChars, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isFooter = true;
                        isNav = true;
                        break;
                    }

                    if (classAsSpan.IndexOf(MenuChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(NavChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(LinkChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(FilterChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(ListChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(SearchChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(FeatureChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(BannerChars, StringComparison.OrdinalIgnoreCase) >= 0
                        || classAsSpan.IndexOf(WidgetChars, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isNav = true;
                        break;
                    }
                }

                if (hasId)
                {
                    ReadOnlySpan<char> idAsSpan = id.AsSpan();
                    {
                        if (idAsSpan.IndexOf(BreadChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(CrumbChars, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isBreadcrumb = true;
                            break;
                        }

                        if (idAsSpan.IndexOf(AsideChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(SidebarChars, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (idAsSpan.IndexOf(ContainerChars, StringComparison.OrdinalIgnoreCase) == -1
                                && idAsSpan.IndexOf(WrapChars, StringComparison.OrdinalIgnoreCase) == -1)
                            {
                                isAside = true;
                                break;
                            }
                        }

                        if (idAsSpan.IndexOf(HeadChars, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isHeader = true;
                            isNav = true;
                            break;
                        }

                        if (idAsSpan.IndexOf(FootChars, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isFooter = true;
                            isNav = true;
                            break;
                        }

                        if (idAsSpan.IndexOf(MenuChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(NavChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(LinkChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(FilterChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(ListChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(SearchChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(BannerChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(FeatureChars, StringComparison.OrdinalIgnoreCase) >= 0
                            || idAsSpan.IndexOf(WidgetChars, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isNav = true;
                            break;
                        }
                    }
                }

                var ariaLabelAsSpan = ariaLabel.AsSpan();
                var roleAsSpan = role.AsSpan();

                if (hasAriaLabel && ariaLabelAsSpan.Equals(BreadcrumbChars, StringComparison.OrdinalIgnoreCase))
                {
                    isBreadcrumb = true;
                    break;
                }

                if (hasRole && roleAsSpan.Equals(NavigationChars, StringComparison.OrdinalIgnoreCase))
                {
                    isNav = true;
                    break;
                }

                var nodeName = node.NodeName.AsSpan();

                if (nodeName.Equals(HeaderChars, StringComparison.OrdinalIgnoreCase))
                {
                    isNav = true;
                    isHeader = true;
                    break;
                }

                if (nodeName.Equals(FooterChars, StringComparison.OrdinalIgnoreCase))
                {
                    isNav = true;
                    isFooter = true;
                    break;
                }

                if (nodeName.Equals(AsideChars, StringComparison.OrdinalIgnoreCase))
                {
                    isAside = true;
                    break;
                }

                // Explicit <nav> and <url> elements
                if (nodeName.Equals(NavChars, StringComparison.OrdinalIgnoreCase) ||
                    nodeName.Equals(UrlChars, StringComparison.OrdinalIgnoreCase))
                {
                    isNav = true;
                    break;
                }
            }
        }

        if (link.Location.HasValue)
        {
            return;
        }

        if (isHeader)
        {
            link.Location = LinkLocation.Header;
            return;
        }

        if (isFooter)
        {
            link.Location = LinkLocation.Footer;
            return;
        }

        if (isBreadcrumb)
        {
            link.Location = LinkLocation.Breadcrumb;
            return;
        }

        if (isAside)
        {
            link.Location = LinkLocation.Aside;
            return;
        }

        if (isNav)
        {
            link.Location = LinkLocation.Navigation;
            return;
        }

        link.Location = LinkLocation.Content;
    }

    public static Link GetPageDataLocation(HtmlLinkLocationSettings htmlLinkLocationSettings, IElement anchor, Link link = null)
    {
        link ??= ObjectPoolRegistry.LinkPool.Get();

        if (htmlLinkLocationSettings.HasCustomSelectors() && HtmlLinkLocationSettings.TryResolveArea(anchor, htmlLinkLocationSettings, out var matchedArea))
        {
            link.Location = matchedArea;
            return link;
        }

        BuildPathAndGetLocation(CollectAncestorsIntoScratch(anchor), link);

        return link;
    }

    static bool GetImageAltText(IElement anchor, out string altText)
    {
        return GetImageAltText(anchor.Children, out altText);
    }
    static bool GetImageAltText(IHtmlCollection<IElement> children, out string altText)
    {
        if (children.Length == 0)
        {
            altText = null;
            return false;
        }

        foreach (var childElement in children)
        {
            if (childElement.NodeType != NodeType.Element)
            {
                continue;
            }

            if (childElement.NodeName.AsSpan().Equals(ImgChars, StringComparison.OrdinalIgnoreCase))
            {
                altText = childElement.GetAttribute("alt");
                return true;
            }

            if (childElement.Children.Length > 0 && GetImageAltText(childElement.Children, out altText))
            {
                return true;
            }
        }

        altText = null;
        return false;
    }

    static string BuildAnchorTextFromChildrenElements(IElement anchor)
    {
        var stringBuilder = ObjectPools.StringBuilderPool.Get();
        try
        {
            BuildAnchorTextFromChildrenElements(anchor, stringBuilder);
            return stringBuilder.ToString();
        }
        finally
        {
            ObjectPools.Return(stringBuilder);
        }
    }

    static void BuildAnchorTextFromChildrenElements(IElement anchor, StringBuilder text)
    {
        if (anchor.Children.Length == 0)
        {
            return;
        }

        foreach (var childElement in anchor.Children)
        {
            if (childElement.NodeType != NodeType.Element)
            {
                continue;
            }

            // Recursively get text for all children children...
            if (childElement.Children.Length > 0)
            {
                BuildAnchorTextFromChildrenElements(childElement, text);
            }

            if (!string.IsNullOrEmpty(childElement.TextContent))
            {
                text.Append(childElement.TextContent.Trim());
            }
        }

        return;
    }

    static int WordCount(ReadOnlySpan<char> text)
    {
        var wordCount = 0;
        foreach (var _ in new SpanSplitter.SplitEnumerator(text, SpanSplitter.Separaters.Space))
        {
            wordCount++;
        }
        return wordCount;
    }
}
