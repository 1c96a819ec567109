/*
 * Works out a crawled page's declared language and its hreflang annotations, and writes the
 * results onto the page's UrlResource. Analyze reads the html language from the rendered DOM,
 * splits it into language and region codes and looks up their names. It then gathers hreflang
 * entries from HTTP Link headers and from head link elements, and derives counts, self-reference
 * details and flags from them. Both parsers resolve URLs through GetUri against the configured
 * site Uri and validate values through HreflangValidator. The finished annotations are appended to
 * the resource and stamped with parent data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CsQuery;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.GeoLocation;
using Dalrotix.Core.Http;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.International
{
    internal class InternationalPageAnalzyer
    {
        /// <summary>
        /// Values are upper-cased before most comparisons with this constant, so a page's lowercase
        /// "x-default" still matches.
        /// </summary>
        private const string XDefault = "X-DEFAULT";

        private readonly CancellationToken _cancellationToken;
        private readonly IWebsiteAuditorConfiguration _configuration;

        public InternationalPageAnalzyer(CancellationToken cancellationToken, IWebsiteAuditorConfiguration configuration)
        {
            _cancellationToken = cancellationToken;
            _configuration = configuration;
        }

        /// <summary>
        /// Fills HtmlLanguage from the DOM only when it is still empty, so a value already on the
        /// resource is kept. A missing or empty DOM leaves the resource untouched.
        /// </summary>
        public void GetHtmlLanguage(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
            {
                return;
            }

            if (Extensions.String.IsNullOrEmpty(urlResource.HtmlLanguage))
            {
                var dom = crawledPage.RenderedDom;

                if (dom != null && dom.Length > 0)
                {
                    urlResource.HtmlLanguage = dom.Language();
                }
            }
        }

        /// <summary>
        /// Does nothing when the rendered DOM is missing or empty. Otherwise it reads
        /// crawledPage.HttpWebResponse headers, so a response object is expected there.
        /// </summary>
        public void Analyze(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
            {
                return;
            }

            GetHtmlLanguage(crawledPage, urlResource);

            if (string.IsNullOrEmpty(urlResource.HtmlLanguage))
            {
                urlResource.IsLanguageMissing = true;
            }
            else
            {
                // The flag starts as true and is cleared only when the lookups below succeed. For
                // example, "en-XX" with an unknown region still clears it, because the second
                // branch needs only the language name.
                urlResource.InvalidLanguage = true;
                urlResource.IsLanguageMissing = false;

                // Only hyphens split the tag, and empty parts are dropped: "en--US" gives
                // ["en","US"]. Parts beyond the second are ignored, so "zh-Hant-TW" yields region
                // "Hant".
                var split = urlResource.HtmlLanguage.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (split.Length > 0)
                {
                    urlResource.LanguageCode = split[0];
                }

                if (split.Length > 1)
                {
                    urlResource.RegionCode = split[1];
                }

                //Get Details By Language Code
                if (!string.IsNullOrEmpty(urlResource.LanguageCode))
                {
                    urlResource.Language = LanguageLookup.Instance.Get(urlResource.LanguageCode)?.Name;
                }

                if (!string.IsNullOrEmpty(urlResource.RegionCode))
                {
                    urlResource.Region = CountryLookup.Instance.Get(urlResource.RegionCode)?.Name;
                }

                // When both codes are present and both lookups found a name, the flag is
                // cleared; otherwise a known language name alone is enough.
                if (!string.IsNullOrEmpty(urlResource.LanguageCode) && !string.IsNullOrEmpty(urlResource.RegionCode) &&
                    !string.IsNullOrEmpty(urlResource.Language) && !string.IsNullOrEmpty(urlResource.Region))
                {
                    urlResource.InvalidLanguage = false;
                }
                else if (!string.IsNullOrEmpty(urlResource.LanguageCode) && !string.IsNullOrEmpty(urlResource.Language))
                {
                    urlResource.InvalidLanguage = false;
                }

            }

            // Header annotations come first and link annotations follow; this order is kept in
            // HreflangsAnnotations.
            var hreflangs = new List<HreflangAnnotation>();
            var httpHreflangs = HttpHreflangs(crawledPage.HttpWebResponse);
            hreflangs.AddRange(httpHreflangs);
            var linkHreflangs = LinkHreflangs(crawledPage.RenderedDom);
            hreflangs.AddRange(linkHreflangs);

            if (hreflangs.Count > 0)
            {
                // These flags and counts are set only when at least one annotation exists;
                // otherwise they keep their previous values.
                urlResource.IsDefaultHreflang = hreflangs.Any(h => h.UrlHreflang?.ToUpper() == XDefault);

                var hreflangsIgnoreDefault = hreflangs.Where(h => !string.Equals(h.UrlHreflang, XDefault, StringComparison.InvariantCultureIgnoreCase)).ToList();

                // Uses exact string equality, so the canonical URL must match the full form
                // produced by ToFullUrl.
                urlResource.CanonicalFoundInHreflangAnnotations = !string.IsNullOrEmpty(urlResource.CanonicalUrl) && hreflangsIgnoreDefault.Any(h => h.Url == urlResource.CanonicalUrl);

                urlResource.OutgoingHreflangCount = hreflangsIgnoreDefault.Count(h => h.Url != urlResource.Url);

                // An annotation whose IsValid is null counts as invalid here.
                urlResource.InvalidOutgoingHreflangCount = hreflangsIgnoreDefault.Count(h => !h.IsValid.GetValueOrDefault() && h.Url != urlResource.Url);

                urlResource.ValidOutgoingHreflangCount = (urlResource.OutgoingHreflangCount - urlResource.InvalidOutgoingHreflangCount);

                var distinct = hreflangsIgnoreDefault.Where(h => h.Url != urlResource.Url).DistinctBy(h => h.UrlHreflang).Count();
                // Counts distinct hreflang values against outgoing entries, so two URLs sharing
                // "fr" make the duplicate flag true. Self references take part in neither the
                // distinct count nor the outgoing count.
                urlResource.ContainsDuplicateOutgoingHreflangAnnotations = distinct < urlResource.OutgoingHreflangCount;

                // After resolution, any URL not beginning with "http" is counted as relative.
                urlResource.ContainsRelativeHreflangUrls = hreflangsIgnoreDefault.Any(h => !h.Url.StartsWith("http"));

                var selfReferences = hreflangsIgnoreDefault.Where(h => h.Url == urlResource.Url).ToList();

                // With exactly one self reference, its value and details are copied. With two or
                // more, Hreflang becomes "Multiple" and SelfReferenceHreflangIncluded is left
                // unchanged. With none, "x-default" is used only when an x-default entry exists.
                if (selfReferences.Count > 0)
                {
                    if (selfReferences.Count > 1)
                    {
                        urlResource.Hreflang = "Multiple";
                    }
                    else
                    {
                        urlResource.SelfReferenceHreflangIncluded = true;

                        var first = selfReferences.First();
                        urlResource.Hreflang = first.UrlHreflang;
                        urlResource.ValidHreflang = first.IsValid.GetValueOrDefault();

                        var hreflang = urlResource.Hreflang;

                        if (!string.IsNullOrWhiteSpace(hreflang) && hreflang.ToUpper() != XDefault)
                        {
                            var value = hreflang.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                            if (value.Length > 0)
                            {
                                // Name and code are taken from the lookup result. A failed lookup
                                // leaves the existing Hreflang fields as they were.
                                var language = LanguageLookup.Instance.Get(value[0]);

                                if (language != null)
                                {
                                    urlResource.HreflangLanguage = language.Name;
                                    urlResource.HreflangLanguageCode = language.Code;
                                }

                                if (value.Length > 1)
                                {
                                    var country = CountryLookup.Instance.Get(value[1]);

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
                    urlResource.Hreflang = "x-default";
                }
            }

            // Every annotation is appended, including x-default entries and self references.
            urlResource.HreflangsAnnotations.AddRange(hreflangs);

            // The loop covers the whole list, so entries already present before this call are also
            // restamped with this page's hreflang, hash and crawl id.
            for (var i = 0; i < urlResource.HreflangsAnnotations.Count; i++)
            {
                var hreflangAnnotation = urlResource.HreflangsAnnotations[i];
                hreflangAnnotation.ParentUrlHreflang = urlResource.Hreflang;
                hreflangAnnotation.ParentUrlHash = urlResource.UrlHash;
                hreflangAnnotation.WebsiteAuditCrawlId = urlResource.WebsiteAuditCrawlId;
            }

            // Counts every element in the document with an hreflang attribute, against an
            // annotation count that also includes header entries. For example, three tagged
            // elements with two link annotations plus one header annotation give 3 > 3, which is
            // false, so nothing is flagged.
            if (crawledPage.RenderedDom.Select("[hreflang]").ToList().Count > urlResource.HreflangsAnnotations.Count)
            {
                urlResource.ContainsUnsupportedHreflangTags = true;
            }
        }

        /// <summary>
        /// Keeps only head link elements whose rel is exactly "alternate" in any case and that have
        /// an hreflang attribute. A value such as "alternate stylesheet" is skipped.
        /// </summary>
        private List<HreflangAnnotation> LinkHreflangs(CQ document)
        {
            var htmlHreflang = new List<HreflangAnnotation>();

            var links = document.Select("head link");

            for (int i = 0; i < links.Length; i++)
            {
                var link = links[i];

                var rel = link.Attributes["rel"];

                if (!string.IsNullOrEmpty(rel) && (rel.ToUpper() == "ALTERNATE") && link.HasAttribute("hreflang"))
                {
                    //Get Values
                    var hreflangValue = link.Attributes["hreflang"];

                    var href = link.Attributes["href"];

                    var uri = GetUri(href).ToFullUrl();

                    // Links whose href resolves to an empty URL are dropped.
                    if (!string.IsNullOrEmpty(uri))
                    {
                        var hreflang = new HreflangAnnotation();
                        hreflang.Url = uri;
                        hreflang.Type = HreflangType.OnPage;
                        // The value is trimmed and lower-cased before validation, so "EN-GB " is
                        // stored as "en-gb".
                        hreflang.UrlHreflang = hreflangValue.Trim().ToLower();
                        hreflang.IsValid = IsHreflangValid(hreflang);
                        hreflang.UrlHash = hreflang.Url.GetInt64HashCode();

                        htmlHreflang.Add(hreflang);
                    }
                }
            }

            return htmlHreflang;
        }

        /// <summary>
        /// Scans every header whose name is "Link" in any case. Each value is split on commas and
        /// newlines, so each record describes one linked resource.
        /// </summary>
        private List<HreflangAnnotation> HttpHreflangs(IHttpWebResponseWrapper httpWebResponseWrapper)
        {
            var ret = new List<HreflangAnnotation>();

            for (int j = 0; j < httpWebResponseWrapper.Headers.AllKeys.Length; j++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[j];
                if (key.ToUpper() != "LINK")
                {
                    continue;
                }

                var allLinks = httpWebResponseWrapper.Headers[key].Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var headerRecord in allLinks)
                {
                    if (headerRecord.IndexOf("HREFLANG", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        //Only want hreflang header links
                        continue;
                    }

                    var details = headerRecord.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    var hreflang = new HreflangAnnotation { Type = HreflangType.HTTPHeader };

                    for (int i = 0; i < details.Length; i++)
                    {
                        var item = details[i];

                        // Parts holding "=" are parameters and only hreflang is kept; a part
                        // starting with '<' or without "=" is taken as the URL.
                        if (!item.TrimStart().StartsWith('<') && item.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            //We have the hreflang
                            var split = item.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            if (split.Length > 1)
                            {
                                if (split[0]?.Trim().ToUpperInvariant() == "HREFLANG")
                                {
                                    hreflang.UrlHreflang = split[1].Trim().Trim('"').ToLower();
                                }
                            }
                        }
                        else
                        {
                            // The angle brackets around the header URL are removed before it is
                            // resolved.
                            var rawUri = item.Trim().TrimStart('<').TrimEnd('>');

                            hreflang.Url = GetUri(rawUri).ToFullUrl();
                        }
                    }

                    hreflang.IsValid = IsHreflangValid(hreflang);
                    hreflang.UrlHash = hreflang.Url.GetInt64HashCode();

                    ret.Add(hreflang);
                }
            }
            return ret;
        }

        /// <summary>
        /// Delegates to HreflangValidator and returns only its Valid result.
        /// </summary>
        private bool IsHreflangValid(HreflangAnnotation hreflangAnnotation)
        {
            var dto = HreflangValidator.Validate(hreflangAnnotation.UrlHreflang);

            return dto.Valid;
        }

        /// <summary>
        /// Resolves a raw URL against the configured site Uri through UriUtilities.Create. It is
        /// virtual, so a derived class can replace the resolution.
        /// </summary>
        protected virtual Uri GetUri(string rawlUrl)
        {
            return UriUtilities.Create(rawlUrl, _configuration.Uri);
        }
    }
}
