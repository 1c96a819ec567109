/*
 * Fills a UrlResource with the page's language and hreflang data from a crawled page. Analyze
 * first reads the html lang attribute, splits it into language and region codes, and resolves
 * their names through LanguageLookup and CountryLookup to set the missing and invalid flags. It
 * then gathers hreflang annotations from Link response headers and then from head link elements of
 * the rendered DOM, and derives counts, flags and the page's own hreflang from them. Both
 * collectors resolve URLs through the shared UriCache against the configured site Uri. For the
 * browser crawler it also compares the rendered annotations with those in the response DOM.
 */
using System.Collections.Immutable;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.Core.Content;
using Dalrotix.Core.GeoLocation;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.GeoLocation;
using Dalrotix.HtmlParser.QueryExtensions;

namespace Dalrotix.Core.WebsiteAuditor.International;

public class InternationalPageAnalyzer
{
    /// <summary>
    /// Compared case-insensitively everywhere, so "x-default" in markup or headers matches.
    /// </summary>
    private const string XDefault = "X-DEFAULT";
    /// <summary>
    /// Shared by both annotation collectors to parse each target URL against the site Uri held by
    /// _configuration.
    /// </summary>
    private readonly UriCache _uriCache;
    private readonly IWebsiteAuditorConfiguration _configuration;

    public InternationalPageAnalyzer(UriCache uriCache, IWebsiteAuditorConfiguration configuration, CancellationToken cancellationToken)
    {
        _uriCache = uriCache;
        _configuration = configuration;
    }

    /// <summary>
    /// Extracts the HTML lang attribute from the document and stores it in the UrlResource.HtmlLanguage property.
    /// </summary>
    public static void GetHtmlLanguage(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (crawledPage.RenderedDom == null)
        {
            return;
        }

        // An existing value is kept, so a language set before this call is not overwritten by the
        // DOM's lang attribute.
        if (urlResource.HtmlLanguage.IsNullOrEmpty())
        {
            urlResource.HtmlLanguage = crawledPage.RenderedDom?.DocumentLanguage();
        }
    }

    public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource)
    {
        if (crawledPage.RenderedDom == null)
        {
            return;
        }

        //
        // VALIDITY: HTML LANG
        //
        GetHtmlLanguage(crawledPage, urlResource);
        // Null and empty are treated alike as a missing attribute.
        if (string.IsNullOrEmpty(urlResource.HtmlLanguage))
        {
            urlResource.IsLanguageMissing = true;
        }
        else
        {
            // The page starts as invalid and is cleared below only when the lookups resolve. For
            // example, "en-US" gives LanguageCode "en" and RegionCode "US", and it is accepted
            // once "en" resolves to a language name.
            urlResource.InvalidLanguage = true;
            urlResource.IsLanguageMissing = false;
            // RemoveEmptyEntries means "-en" still yields "en" as the language code, and any parts
            // after the second, as in "zh-Hant-TW", are ignored.
            var language = urlResource.HtmlLanguage.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

            //Language code
            if (language.Length > 0)
            {
                urlResource.LanguageCode = language[0];
            }

            //Region Code
            if (language.Length > 1)
            {
                urlResource.RegionCode = language[1];
            }

            //Language
            if (!string.IsNullOrEmpty(urlResource.LanguageCode))
            {
                // Language stays null when the code is unknown, which leaves InvalidLanguage true.
                urlResource.Language = LanguageLookup.Get(urlResource.LanguageCode)?.Name;
            }

            //Region
            if (!string.IsNullOrEmpty(urlResource.RegionCode))
            {
                urlResource.Region = CountryLookup.Get(urlResource.RegionCode)?.Name;
            }

            // A code pair where both codes resolve to a known name is accepted, as is any
            // language code that resolves on its own.
            if (!string.IsNullOrEmpty(urlResource.LanguageCode) &&
                !string.IsNullOrEmpty(urlResource.RegionCode) &&
                !string.IsNullOrEmpty(urlResource.Language) &&
                !string.IsNullOrEmpty(urlResource.Region))
            {
                urlResource.InvalidLanguage = false;
            }
            else if (!string.IsNullOrEmpty(urlResource.LanguageCode) && !string.IsNullOrEmpty(urlResource.Language))
            {
                urlResource.InvalidLanguage = false;
            }
        }

        //
        // HTTP HEADERS
        //
        urlResource.HreflangsAnnotations = [];
        // Header annotations are added before markup ones, so the list order is headers first.
        if (crawledPage.HttpWebResponse?.Headers != null)
        {
            var headerHreflangs = HttpHreflangs(crawledPage.HttpWebResponse);
            urlResource.HreflangsAnnotations.AddRange(headerHreflangs);
        }

        //
        // MARKUP
        //
        var renderedHreflangs = LinkHreflangs(crawledPage.RenderedDom);
        urlResource.HreflangsAnnotations.AddRange(renderedHreflangs);
        // With no annotations at all, Hreflang, SelfReferenceHreflangIncluded and the counts below
        // are left as they were.
        if (urlResource.HreflangsAnnotations.Count > 0)
        {
            urlResource.IsDefaultHreflang = urlResource.HreflangsAnnotations.Any(h => h.UrlHreflang.Equals(XDefault, StringComparison.OrdinalIgnoreCase));

            // Holds every annotation except x-default entries, whatever their IsValid value.
            var allValidHreflangAnnotations = urlResource.HreflangsAnnotations.Where(h => !h.UrlHreflang.Equals(XDefault, StringComparison.OrdinalIgnoreCase)).ToList();

            // Ordinal comparison, so the canonical URL must match an annotation URL exactly,
            // including case.
            urlResource.CanonicalFoundInHreflangAnnotations = !string.IsNullOrEmpty(urlResource.CanonicalUrl) && allValidHreflangAnnotations.Exists(h => h.Url.Equals(urlResource.CanonicalUrl, StringComparison.Ordinal));
            // Outgoing means pointing at a URL other than this page. Example: three non-default
            // annotations, one pointing at this page and one of the other two invalid, give
            // Outgoing 2, Invalid 1 and Valid 1.
            urlResource.OutgoingHreflangCount = allValidHreflangAnnotations.Count(h => !h.Url.Equals(urlResource.Url, StringComparison.Ordinal));
            urlResource.InvalidOutgoingHreflangCount = allValidHreflangAnnotations.Count(h => !h.IsValid.GetValueOrDefault() && !h.Url.Equals(urlResource.Url, StringComparison.Ordinal));
            urlResource.ValidOutgoingHreflangCount = urlResource.OutgoingHreflangCount - urlResource.InvalidOutgoingHreflangCount;
            // Counts distinct hreflang values among outgoing annotations; two outgoing entries
            // both tagged "de" give 1 distinct value against 2, so the flag is set.
            urlResource.ContainsDuplicateOutgoingHreflangAnnotations = allValidHreflangAnnotations.Where(h => !h.Url.Equals(urlResource.Url, StringComparison.Ordinal)).DistinctBy(h => h.UrlHreflang).Count() < urlResource.OutgoingHreflangCount;
            // The self annotation is checked too; any URL not starting with "http" counts as
            // relative.
            urlResource.ContainsRelativeHreflangUrls = allValidHreflangAnnotations.Exists(h => !h.Url.StartsWith("http", StringComparison.Ordinal));

            // Annotations that point back at this page decide the page's own hreflang.
            var hreflangs = allValidHreflangAnnotations.Where(h => h.Url.Equals(urlResource.Url, StringComparison.Ordinal)).ToImmutableArray();
            if (hreflangs.Length > 0)
            {
                var hasDuplicateAnnotations = false;
                // Several self annotations are only a conflict when their languages differ:
                // "en-us" and "en-gb" both start with "en" and the first is used, while "en" and
                // "de" give "Multiple".
                if (hreflangs.Length > 1)
                {
                    var firstLanguage = hreflangs[0].UrlHreflang;
                    if (!string.IsNullOrEmpty(firstLanguage))
                    {
                        var langCode = firstLanguage.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)[0];
                        hasDuplicateAnnotations = hreflangs.Any(h => !string.IsNullOrEmpty(h.UrlHreflang) && !h.UrlHreflang.StartsWith(langCode, StringComparison.OrdinalIgnoreCase));
                    }

                    if (hasDuplicateAnnotations)
                    {
                        // In this case SelfReferenceHreflangIncluded and ValidHreflang are not
                        // set.
                        urlResource.Hreflang = "Multiple";
                    }
                }

                if (!hasDuplicateAnnotations)
                {
                    urlResource.SelfReferenceHreflangIncluded = true;
                    // The first self annotation wins when the others share its language.
                    var hreflang = hreflangs[0];
                    urlResource.Hreflang = hreflang.UrlHreflang;
                    urlResource.ValidHreflang = hreflang.IsValid.GetValueOrDefault();

                    var outHreflang = urlResource.Hreflang;
                    if (!outHreflang.IsNullOrWhiteSpace() && !outHreflang.Equals(XDefault, StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = outHreflang.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                        {
                            // For "en-us", "en" is looked up as the language and "us" as the
                            // country; the stored codes come from the lookup results, not from the
                            // raw text.
                            var language = LanguageLookup.Get(parts[0]);
                            if (language != null)
                            {
                                urlResource.HreflangLanguage = language.Name;
                                urlResource.HreflangLanguageCode = language.Code;
                            }

                            if (parts.Length > 1)
                            {
                                var country = CountryLookup.Get(parts[1]);
                                if (country != null)
                                {
                                    urlResource.HreflangRegion = country.Name;
                                    urlResource.HreflangCountryCode = country.Code;
                                }
                            }
                        }
                    }
                }
            }
            else if (urlResource.IsDefaultHreflang.GetValueOrDefault())
            {
                // No annotation points at this page but an x-default one exists, so the page is
                // labelled x-default and SelfReferenceHreflangIncluded is left unset.
                urlResource.Hreflang = "x-default";
            }
            else
            {
                urlResource.SelfReferenceHreflangIncluded = false;
            }
        }

        // Must run after the page's Hreflang is decided above, since each annotation, x-default
        // ones included, is stamped with it.
        for (var i = 0; i < urlResource.HreflangsAnnotations.Count; i++)
        {
            var hreflang = urlResource.HreflangsAnnotations[i];
            hreflang.ParentUrlHreflang = urlResource.Hreflang;
            hreflang.ParentUrlHash = urlResource.UrlHash;
            hreflang.WebsiteAuditCrawlId = urlResource.WebsiteAuditCrawlId;
        }

        // Any element in the body carrying an hreflang attribute sets the flag, whatever its tag.
        var hreflangAttributesInBody = crawledPage.RenderedDom.QuerySelectorAll("body *[hreflang]");
        if (hreflangAttributesInBody.Length > 0)
        {
            urlResource.ContainsUnsupportedHreflangTags = true;
        }

        // Only the browser crawler has a separate pre-render DOM to compare with; each early
        // return leaves the status as Created or Modified.
        if (configuration.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Browser)
        {
            // ResponseDom is read with the same rules as the rendered DOM so the two lists compare
            // like for like.
            var nonRenderedHreflangs = LinkHreflangs(crawledPage.ResponseDom);

            // Example: none before rendering and two after gives Created. Annotations only before
            // rendering set no status.
            if (nonRenderedHreflangs.Count == 0 && renderedHreflangs.Count > 0)
            {
                urlResource.HreflangRenderStatus = RenderedStatus.Created;
                return;
            }

            if (nonRenderedHreflangs.Count > 0 && renderedHreflangs.Count > 0)
            {
                // Example: two before and three after gives Modified without comparing entries.
                if (nonRenderedHreflangs.Count != renderedHreflangs.Count)
                {
                    urlResource.HreflangRenderStatus = RenderedStatus.Modified;
                    return;
                }

                if (nonRenderedHreflangs.Count == renderedHreflangs.Count)
                {
                    foreach (var renderedHreflang in renderedHreflangs)
                    {
                        // An annotation matches only on an exact ordinal hreflang and URL pair;
                        // the check runs from rendered to non-rendered, so equal counts with every
                        // rendered pair found leave the status unset.
                        var hreflang = nonRenderedHreflangs.Exists(h =>
                            h.UrlHreflang.Equals(renderedHreflang.UrlHreflang, StringComparison.Ordinal) &&
                            h.Url.Equals(renderedHreflang.Url, StringComparison.Ordinal));
                        if (!hreflang)
                        {
                            urlResource.HreflangRenderStatus = RenderedStatus.Modified;
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only head link elements whose rel is exactly "alternate", ignoring case, and that carry both
    /// hreflang and href are kept, so rel="alternate stylesheet" is skipped.
    /// </summary>
    private List<HreflangAnnotation> LinkHreflangs(IQueryableHtmlDocument document)
    {
        var result = new List<HreflangAnnotation>();

        var linksNodes = document.QuerySelectorAll("head link");
        for (var i = 0; i < linksNodes.Length; i++)
        {
            var link = linksNodes[i];
            var rel = link.GetAttribute("rel");
            if (string.IsNullOrEmpty(rel) || !rel.Equals("ALTERNATE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var hreflangValue = link.GetAttribute("hreflang");
            if (string.IsNullOrEmpty(hreflangValue))
            {
                continue;
            }

            var outUrl = link.GetAttribute("href");
            if (string.IsNullOrEmpty(outUrl))
            {
                continue;
            }

            // Links whose href cannot be parsed against the site Uri are dropped instead of being
            // recorded as invalid.
            var (isValid, outboundUri) = _uriCache.TryParse(_configuration.Uri, outUrl);
            if (!isValid)
            {
                continue;
            }

            var hreflangAnnotation = new HreflangAnnotation();
            hreflangAnnotation.Url = outboundUri.OriginalUrl;
            hreflangAnnotation.UrlHash = outboundUri.UriHash;
            hreflangAnnotation.Type = HreflangType.OnPage;
            // Normalises the value by trimming whitespace, then quotes, then lowercasing, so `
            // "EN-US" ` becomes "en-us", the same form used for header annotations.
            hreflangAnnotation.UrlHreflang = hreflangValue.AsSpan().Trim().Trim('"').ToString().ToLower();
            hreflangAnnotation.IsValid = IsHreflangValid(hreflangAnnotation);

            result.Add(hreflangAnnotation);
        }

        return result;
    }

    /// <summary>
    /// Parses Link headers such as `&lt;/de/&gt;; rel="alternate"; hreflang="de"` into HTTPHeader
    /// annotations.
    /// </summary>
    private List<HreflangAnnotation> HttpHreflangs(IHttpWebResponseWrapper httpWebResponseWrapper)
    {
        var result = new List<HreflangAnnotation>();

        for (var i = 0; i < httpWebResponseWrapper.Headers.AllKeys.Length; i++)
        {
            var key = httpWebResponseWrapper.Headers.AllKeys[i];
            // Header names are matched case-insensitively against "Link".
            if (string.IsNullOrEmpty(key) || !key.Equals("LINK", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var headers = httpWebResponseWrapper.Headers[key];
            if (string.IsNullOrEmpty(headers))
            {
                continue;
            }

            // Each piece separated by a comma or newline is treated as one link entry.
            var linkHeaders = headers.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var linkHeader in linkHeaders)
            {
                // Only the presence of the text hreflang decides whether an entry is read; the rel
                // value is not examined.
                if (!linkHeader.Contains("HREFLANG", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var parts = linkHeader.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                var hreflang = new HreflangAnnotation { Type = HreflangType.HTTPHeader };

                for (var partIndex = 0; partIndex < parts.Length; partIndex++)
                {
                    var part = parts[partIndex];
                    // Parameters with "=" are name/value pairs; a part starting with '<' or without
                    // "=" is taken as the bracketed URL.
                    if (!part.TrimStart().StartsWith('<') && part.IndexOf('=') > -1)
                    {
                        // For `hreflang="de"` this gives "hreflang" and "\"de\"", and the value is
                        // then trimmed and unquoted to "de".
                        var partSplit = part.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (partSplit.Length > 1 && partSplit[0].Trim().Equals("HREFLANG", StringComparison.OrdinalIgnoreCase))
                        {
                            hreflang.UrlHreflang = partSplit[1].AsSpan().Trim().Trim('"').ToString().ToLower();
                        }
                    }
                    else
                    {
                        var outUrl = part.AsSpan().Trim().TrimStart('<').TrimEnd('>').ToString();
                        var (isValid, outboundUri) = _uriCache.TryParse(_configuration.Uri, outUrl);
                        if (!isValid)
                        {
                            // An unparseable URL stops reading this entry, and the entry is
                            // skipped below since it has no Url.
                            break;
                        }

                        hreflang.Url = outboundUri.OriginalUrl;
                        hreflang.UrlHash = outboundUri.UriHash;
                    }
                }

                // An entry needs both a parsed URL and an hreflang value to be kept.
                if (string.IsNullOrEmpty(hreflang.Url) || string.IsNullOrEmpty(hreflang.UrlHreflang))
                {
                    continue;
                }

                hreflang.IsValid = IsHreflangValid(hreflang);

                result.Add(hreflang);
            }
        }

        return result;
    }

    /// <summary>
    /// Validity of the value is decided by HreflangValidator alone; the URL plays no part.
    /// </summary>
    private static bool IsHreflangValid(HreflangAnnotation hreflangAnnotation)
    {
        return HreflangValidator.Validate(hreflangAnnotation.UrlHreflang).Valid;
    }
}
