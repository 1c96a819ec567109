/*
 * Turns crawler queue entries and fetched pages into UrlResource rows for a website audit.
 * CreateFromPageToCrawl builds the shared base record from a PageToCrawl: URL type, source flags,
 * redirect details and, for internal pages, URL-shape and query-string checks. CreateDisallowed
 * and CreateSuccessful both start from that base. CreateSuccessful passes its CrawledPage in as
 * the PageToCrawl, then adds status, exception, header, size, timing and content-type data in a
 * fixed order, where early returns make a record final. The tracking and session-id key lists are
 * read from settings once in the constructor and are only read after that; all other per-call work
 * uses locals and the record being returned.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.ObjectPool;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Statics;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Cdn;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Lighthouse;
using Dalrotix.Core.Security;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    /// <summary>
    /// Instance state is only the configuration, the settings and the two key lists built at
    /// construction; every public call returns a new UrlResource or null.
    /// </summary>
    public sealed class UrlResourceFactory
    {
        /// <summary>
        /// Supplies the InternationalAnalysis, EntireSiteIsAmp, PerformanceInsightsEnabled and
        /// DoFrontEndAudit switches, which change how pages are classified and which extra data is
        /// filled in.
        /// </summary>
        readonly IWebsiteAuditorConfiguration _configuration;
        /// <summary>
        /// Source of the newline-separated tracking and session-id key lists; it is only read in
        /// InitLists.
        /// </summary>
        readonly Dalrotix.Configuration.Settings _settings;
        /// <summary>
        /// Matches "/page/" followed by any run of digits, including none, in any letter case, so
        /// "/blog/Page/3" and "/page/" both match. With ExplicitCapture the group captures nothing,
        /// and only IsMatch is used.
        /// </summary>
        readonly Regex _paginatedRegex = new(@"\/page\/(\d*)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Query keys treated as analytics tracking parameters. They are compared exactly and
        /// case-sensitively, and InitLists fills them before any record is built.
        /// </summary>
        string[] _analyticTrackingParams;
        /// <summary>
        /// Session-id keys, compared the same way as the tracking list, so "SID" does not match an
        /// entry "sid".
        /// </summary>
        string[] _sessionIdParams;

        public UrlResourceFactory(IWebsiteAuditorConfiguration configuration, Dalrotix.Configuration.Settings settings)
        {
            _configuration = configuration;
            _settings = settings;
            // Must run in the constructor because CreateFromPageToCrawl iterates both arrays
            // without checking them for null.
            InitLists();
        }

        /// <summary>
        /// Reads each setting as one key per line, so a value holding "utm_source" and "utm_medium"
        /// on separate lines gives two keys. Entries are kept exactly as split, with no trimming or
        /// case folding.
        /// </summary>
        void InitLists()
        {
            #region analytics tracking params

            var analytics = new List<string>();

            var splitter = new SpanSplitter.SplitEnumerator(_settings.TrackingQueryParams.AsSpan(), SpanSplitter.Separaters.NewLine);
            foreach (var item in splitter)
            {
                // Skipping empty items keeps blank lines and a trailing newline out of the list.
                if (!item.Characters.IsEmpty)
                {
                    analytics.Add(item.Characters.ToString());
                }
            }

            _analyticTrackingParams = analytics.ToArray();

            #endregion

            #region session id params

            var session = new List<string>();

            // Reuses the same enumerator variable for the second setting; the session list is
            // built the same way as the tracking list.
            splitter = new SpanSplitter.SplitEnumerator(_settings.SessionIdParams.AsSpan(), SpanSplitter.Separaters.NewLine);
            foreach (var item in splitter)
            {
                if (!item.Characters.IsEmpty)
                {
                    session.Add(item.Characters.ToString());
                }
            }

            _sessionIdParams = session.ToArray();

            #endregion
        }

        /// <summary>
        /// Builds the common record for both public factories and returns null when the page has no
        /// Uri. The record starts as an Error, orphaned, unknown-content row, and each later block
        /// narrows it: source flags, redirect status, crawl source, page-versus-resource type, URL
        /// shape for internal pages, then the normalised hashes. Order matters because later steps
        /// read fields that earlier steps wrote, such as UrlSource after the redirect override.
        /// </summary>
        UrlResource CreateFromPageToCrawl(WebsiteAuditCrawl websiteAuditCrawl, PageToCrawl pageToCrawl)
        {
            var pageUri = pageToCrawl.Uri;

            // A null Uri ends here before any of its members is used, so callers must handle a
            // null record.
            if (pageToCrawl.Uri == null)
            {
                return null;
            }

            // Starts pessimistic: IndexableStatus Error, IsOrphaned true, Depth null and
            // ContentType Unknown, which the success paths in CreateSuccessful overwrite. The
            // UrlType set here is the plain internal/external split; the hreflang, AMP and
            // resource checks below refine it.
            var urlResource = new UrlResource(UriHelper.OriginalUrl(pageUri))
            {
                WebsiteAuditCrawlId = websiteAuditCrawl.Id,
                Uri = pageToCrawl.Uri,
                Protocol = pageUri.Scheme,
                UrlHash = pageToCrawl.UriHash,
                UrlSource = pageToCrawl.Source,
                IndexableStatus = IndexableStatus.Error,
                UrlType = pageToCrawl.IsInternal ? UrlType.Internal : UrlType.External,
                ParentUrl = pageToCrawl.ParentUri == null ? null : UriHelper.OriginalUrl(pageToCrawl.ParentUri),
                SitemapUrlHash = pageToCrawl.SitemapUrlHash,
                Depth = null,
                IsOrphaned = true,
                ContentType = ContentType.Unknown,
                IsSubDomain = false,
            };

            // Replaces the IsOrphaned value from the initializer: only pages whose source passes
            // IsHtmlSource start out orphaned. The default branch of the source switch clears it
            // again when the page was reached by the link crawl.
            urlResource.IsOrphaned = pageToCrawl.Source.IsHtmlSource();

            // Hreflang handling applies only to external pages; an internal page found through an
            // hreflang link or a sitemap keeps its internal type. Plain XMLSitemap is included, so
            // an external URL listed in a sitemap is also classed as ExternalHreflang.
            var isHrefLangSource = !pageToCrawl.IsInternal
                                   && (pageToCrawl.Source is UriSource.HreflangHTTPHeader or UriSource.HreflangLink or UriSource.XMLSitemapHreflang
                                       or UriSource.XMLSitemap);

            var isAmpSource = false;

            // AMP is only considered for external pages that are not already hreflang, so hreflang
            // wins when both could apply.
            if (!isHrefLangSource && !pageToCrawl.IsInternal)
            {
                isAmpSource = pageToCrawl.Source == UriSource.AMP_HTML_Link;
            }

            // Sets the three external outcomes. Internal pages skip every branch and keep Internal
            // with IndexableStatus Error until CreateSuccessful sets the real status.
            if (isHrefLangSource)
            {
                urlResource.IndexableStatus = IndexableStatus.ExternalHreflang;
                urlResource.UrlType = UrlType.ExternalHreflang;
            }
            else if (isAmpSource)
            {
                urlResource.IndexableStatus = IndexableStatus.ExternalAmp;
                urlResource.UrlType = UrlType.ExternalAmp;
            }
            else if (!pageToCrawl.IsInternal)
            {
                urlResource.IndexableStatus = IndexableStatus.External;
                urlResource.UrlType = UrlType.External;
            }

            urlResource.Host = pageUri.Host;
            urlResource.IsSubDomain = pageToCrawl.IsSubDomain;

            // The FoundIn flags are reset to false only for internal pages. External records keep
            // whatever UrlResource holds by default, though the switch below can still set one of
            // them to true.
            if (pageToCrawl.IsInternal)
            {
                if (pageToCrawl.IsRoot)
                {
                    urlResource.IsRoot = true;
                }

                urlResource.FoundInCrawl = false;
                urlResource.FoundInGoogleSearchConsole = false;
                urlResource.FoundInGoogleAnalytics = false;
                urlResource.FoundInSitemap = false;
            }

            urlResource.RedirectType = pageToCrawl.RedirectType;
            // Seed sources mark where the URL was listed. For any other source the depth decides:
            // the Default*Depth values are sentinels for seeded pages, so only a real link-crawl
            // depth marks the page as found in the crawl and not orphaned, and records that depth.
            // For example, an Anchor source at depth 2 gives FoundInCrawl true and Depth 2.
            switch (pageToCrawl.Source)
            {
                case UriSource.XMLSitemap:
                case UriSource.XMLSitemapHreflang:
                    urlResource.FoundInSitemap = true;
                    break;
                case UriSource.GoogleAnalytics:
                    urlResource.FoundInGoogleAnalytics = true;
                    break;
                case UriSource.GoogleSearchAnalytics:
                    urlResource.FoundInGoogleSearchConsole = true;
                    break;
                case UriSource.UrlList:
                    urlResource.FoundInUrlList = true;
                    break;
                default:

                    if (pageToCrawl.CrawlDepth is not (PageToCrawl.DefaultSitemapDepth or PageToCrawl.DefaultGoogleAnalyticsDepth or PageToCrawl.DefaultGoogleSearchConsoleDepth or PageToCrawl.DefaultUrlListDepth))
                    {
                        urlResource.IsOrphaned = false;
                        urlResource.FoundInCrawl = true;
                        urlResource.Depth = pageToCrawl.CrawlDepth;
                    }
                    break;
            }

            // With website crawling turned off, no page is reported as orphaned, whatever the
            // steps above decided.
            if (websiteAuditCrawl.Settings.CrawlWebsite is false)
            {
                urlResource.IsOrphaned = false;
            }

            // Computed from ParentUrl, which is null when the page has no parent URI.
            urlResource.ParentUrlHash = UriHelper.UriHash(urlResource.ParentUrl);

            // A page reached by following a redirect is recorded with source Redirect and linked
            // to the hash of the URL that redirected to it. The original discovery source is still
            // used further down when deciding the resource type.
            if (pageToCrawl.RedirectedFromUrl.IsNotNullOrEmpty())
            {
                urlResource.UrlSource = UriSource.Redirect;
                urlResource.RedirectFromUrlHash = pageToCrawl.RedirectedFromHash;
            }

            // Only a position of zero or above is copied; -1 leaves RedirectPosition unset.
            if (pageToCrawl.RedirectPosition > -1)
            {
                urlResource.RedirectPosition = pageToCrawl.RedirectPosition;
            }

            if (string.IsNullOrEmpty(pageToCrawl.RedirectedToUrl) == false)
            {
                urlResource.RedirectUrl = pageToCrawl.RedirectedToUrl;
                urlResource.RedirectUrlHash = pageToCrawl.RedirectedToHash;

                // A redirect target whose RedirectType is None is recorded as HTTPHeader; any
                // other kind is kept.
                if (pageToCrawl.RedirectType != RedirectType.None)
                {
                    urlResource.RedirectType = pageToCrawl.RedirectType;
                }
                else
                {
                    urlResource.RedirectType = RedirectType.HTTPHeader;
                }

                if (pageToCrawl.RedirectLoop)
                {
                    urlResource.RedirectStatus = RedirectStatus.RedirectLoop;
                }
                else if (string.Compare(pageToCrawl.RedirectedToUri.Host, pageUri.Host, StringComparison.Ordinal) != 0)
                {
                    urlResource.RedirectStatus = RedirectStatus.HostChanged;
                }
                else if (string.Compare(pageToCrawl.RedirectedToUri.Scheme, "https", StringComparison.Ordinal) != 0 &&
                         string.Compare(pageToCrawl.RedirectedToUri.Scheme, "http", StringComparison.Ordinal) != 0)
                {
                    urlResource.RedirectStatus = RedirectStatus.NonHttpProtocol;
                }
                else if (string.Equals(pageToCrawl.RedirectedToUri.Scheme, pageUri.Scheme,
                   StringComparison.OrdinalIgnoreCase) == false)
                {
                    urlResource.RedirectStatus = RedirectStatus.ProtocolChanged;
                }
                else
                {
                    urlResource.RedirectStatus = RedirectStatus.Yes;
                }
            }

            // Reads the original pageToCrawl.Source, so a redirected page keeps the crawl source
            // it was discovered through rather than Redirect.
            SetCrawlSource(pageToCrawl, urlResource);

            if (isHrefLangSource)
            {
                urlResource.UrlType = UrlType.ExternalHreflang;
            }
            else if (isAmpSource)
            {
                urlResource.UrlType = UrlType.ExternalAmp;
            }

            // Anything that is not hreflang or AMP becomes a resource when its source is not an
            // HTML source; for example, a URL found through an ImageTag becomes InternalResource
            // or ExternalResource. For redirected pages the original source is checked, because
            // UrlSource now reads Redirect.
            if (urlResource.UrlType != UrlType.ExternalHreflang &&
                urlResource.UrlType != UrlType.ExternalAmp)
            {
                var sourceToCheck = urlResource.UrlSource;

                if (pageToCrawl.RedirectedFromUrl.IsNotNullOrEmpty())
                {
                    sourceToCheck = pageToCrawl.Source;
                }

                // A null source counts as non-HTML, because null?.IsHtmlSource() yields null,
                // which is not true.
                if (sourceToCheck?.IsHtmlSource() != true)
                {
                    urlResource.UrlType = pageToCrawl.IsInternal ? UrlType.InternalResource : UrlType.ExternalResource;
                }
            }

            urlResource.ExpectedHreflang = pageToCrawl.ExpectedLanguage;

            // URL-shape and query analysis runs only for records still typed Internal. Resources,
            // external, hreflang and AMP URLs skip it and leave those fields unset.
            if (urlResource.UrlType == UrlType.Internal)
            {
                // url
                urlResource.UrlFile = UriHelper.FileName(pageUri);
                urlResource.UrlPath = pageUri.LocalPath;
                // Uri.Segments includes the root slash, so "/a/b/c" yields "/", "a/", "b/" and "c"
                // for a depth of 4, and the bare root gives 1.
                urlResource.UrlPathDepth = pageUri.Segments.Length;
                urlResource.UrlContainSpaceCharacters = UriHelper.ContainsSpace(pageUri);
                urlResource.UrlContainNonLowerCaseCharacters = UriHelper.ContainsUpperCase(pageUri);
                urlResource.UrlPathContainDoubleSlash = UriHelper.ContainsDoubleSlash(pageUri);
                urlResource.UrlPathContainRepetitiveElements = UriHelper.ContainsRepetitiveSegments(pageUri);

                if (string.IsNullOrEmpty(pageUri.Query) == false &&
                    pageUri.Query.Length > 1)
                {
                    // Drops the '?' so the splitter sees only the "key=value&..." text.
                    var qs = pageUri.Query.AsSpan()[1..];
                    urlResource.QueryStringKeyCount = 0;
                    urlResource.QueryStringExceedsThreeKeys = false;
                    // Flags a second '?' inside the query text, as in "?a=1?b=2".
                    urlResource.QueryStringContainsQuestionMark = qs.IndexOf('?') > -1;

                    // Keys are compared as spans; only the repetition check turns a key into a
                    // string, for the set of keys already seen.
                    var querySplitter = new SpanSplitter.SplitEnumerator(qs, SpanSplitter.Separaters.Ampersand);
                    var repetitiveKeys = new HashSet<string>(StringComparer.Ordinal);

                    foreach (var item in querySplitter)
                    {
                        // Every ampersand-separated item adds one to the count before its key is
                        // examined, including items whose key turns out empty.
                        urlResource.QueryStringKeyCount = (urlResource.QueryStringKeyCount ?? 0) + 1;

                        // Only the first '='-separated part, the key, is inspected; the break at
                        // the end of the loop body stops before the value.
                        var keyEnumerator = new SpanSplitter.SplitEnumerator(item, SpanSplitter.Separaters.Equal);
                        foreach (var key in keyEnumerator)
                        {
                            var keyToCheck = key.Characters.Trim();
                            // An empty or whitespace-only key, as from "=value", skips all the
                            // flag checks and the repeat check.
                            if (keyToCheck.IsEmpty == true)
                            {
                                break;
                            }

                            // A search key is exactly "r", "s" or "q", or any key containing one
                            // of the listed words, ignoring case; "searchTerm" and "Q" match, but
                            // "qty" does not. Once the flag is true, later keys skip this check.
                            if ((urlResource.QueryStringContainsSearchParameters is not true &&
                                 (keyToCheck.Equals("r".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                                  keyToCheck.Equals("s".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                                  keyToCheck.Equals("q".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                                  keyToCheck.IndexOf("query".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("result".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("fids".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("srule".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("refine".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("search".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("filter".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("keyword".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)))
                            {
                                urlResource.QueryStringContainsSearchParameters = true;
                            }

                            // Sort keys match by substring, ignoring case, so "sortOrder" and
                            // "groupBy" both match.
                            if ((urlResource.QueryStringContainsSortedParameters is not true &&
                                 (keyToCheck.IndexOf("sby".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("sort".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("order".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("by".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("rank".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("option".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)))
                            {
                                urlResource.QueryStringContainsSortedParameters = true;
                            }

                            // A pagination key sets both IsPaginated and the query flag; "page",
                            // "startIndex" and "limit" all match. Setting IsPaginated here also
                            // skips the path regex check below.
                            if ((urlResource.QueryStringContainsPaginatedParameters is not true &&
                                 (keyToCheck.IndexOf("page".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("start".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("from".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("limit".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                                  keyToCheck.IndexOf("index".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)))
                            {
                                urlResource.IsPaginated = true;
                                urlResource.QueryStringContainsPaginatedParameters = true;
                            }

                            // The tracking and session-id checks compare the trimmed key exactly
                            // and case-sensitively against the lists from InitLists. The first hit
                            // sets the flag, and later keys skip the scan.
                            if (urlResource.QueryStringContainsTrackingParameters is not true)
                            {
                                foreach (var param in _analyticTrackingParams)
                                {
                                    if (param.AsSpan().SequenceEqual(keyToCheck))
                                    {
                                        urlResource.QueryStringContainsTrackingParameters = true;
                                        break;
                                    }
                                }
                            }

                            if (urlResource.QueryStringContainsSessionIdParameters is not true)
                            {
                                foreach (var param in _sessionIdParams)
                                {
                                    if (param.AsSpan().SequenceEqual(keyToCheck))
                                    {
                                        urlResource.QueryStringContainsSessionIdParameters = true;
                                        break;
                                    }
                                }
                            }

                            // HashSet.Add returns false for a key already seen in this query, so
                            // "?a=1&a=2" sets the repetition flag. The comparison is ordinal, so
                            // "a" and "A" count as different keys.
                            if (repetitiveKeys.Add(keyToCheck.ToString()) == false)
                            {
                                urlResource.QueryStringContainRepetitiveParameters = true;
                            }

                            break;
                        }
                    }
                    // For example, "?a=1&b=2&c=3&d=4" gives a count of 4 and sets the flag;
                    // exactly three keys leaves it false.
                    urlResource.QueryStringExceedsThreeKeys = urlResource.QueryStringKeyCount > 3;
                    repetitiveKeys.Clear();
                }

                // Path pagination is checked only when the query did not already mark the page as
                // paginated, and it runs even when there is no query string.
                if (urlResource.IsPaginated is not true)
                {
                    // The test runs on PathAndQuery, so "/page/" in either the path or the query
                    // text counts.
                    if (_paginatedRegex.IsMatch(pageUri.PathAndQuery))
                    {
                        urlResource.IsPaginated = true;
                    }
                }
            }

            // Normalised and protocol-free hashes are computed for every type except plain
            // External, so hreflang, AMP and resource URLs still get them.
            if (urlResource.UrlType != UrlType.External)
            {
                urlResource.NormalisedUrlHash = UriHelper.NormalizeHash(pageUri, pageToCrawl.UriHash);
                urlResource.UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(pageUri);
            }

            return urlResource;
        }

        /// <summary>
        /// An explicit seed source wins; when there is none, the crawl depth shows which seed the
        /// page came from. Pages from the link crawl keep Crawler.
        /// </summary>
        static void SetCrawlSource(PageToCrawl pageToCrawl, UrlResource urlResource)
        {
            if (pageToCrawl.Source is UriSource.XMLSitemap
                or UriSource.XMLSitemapHreflang)
            {
                urlResource.CrawlSource = CrawlSource.XMLSitemap;
            }
            else if (pageToCrawl.Source == UriSource.GoogleAnalytics)
            {
                urlResource.CrawlSource = CrawlSource.GoogleAnalytics;
            }
            else if (pageToCrawl.Source == UriSource.GoogleSearchAnalytics)
            {
                urlResource.CrawlSource = CrawlSource.GoogleSearchAnalytics;
            }
            else if (pageToCrawl.Source == UriSource.UrlList)
            {
                urlResource.CrawlSource = CrawlSource.UrlList;
            }

            // The depth fallback applies only while CrawlSource still holds Crawler, so an
            // explicit source set above is never replaced by a depth sentinel.
            if (urlResource.CrawlSource == CrawlSource.Crawler)
            {
                switch (pageToCrawl.CrawlDepth)
                {
                    case PageToCrawl.DefaultSitemapDepth:
                        urlResource.CrawlSource = CrawlSource.XMLSitemap;
                        break;
                    case PageToCrawl.DefaultGoogleAnalyticsDepth:
                        urlResource.CrawlSource = CrawlSource.GoogleAnalytics;
                        break;
                    case PageToCrawl.DefaultGoogleSearchConsoleDepth:
                        urlResource.CrawlSource = CrawlSource.GoogleSearchAnalytics;
                        break;
                    case PageToCrawl.DefaultUrlListDepth:
                        urlResource.CrawlSource = CrawlSource.UrlList;
                        break;
                }
            }
        }

        /// <summary>
        /// Used to create an empty Url Resource, due to the page being excluded from the crawl via rule
        /// </summary>
        public UrlResource CreateDisallowed(WebsiteAuditCrawl websiteAuditCrawl, PageToCrawl pageToCrawl, string reasonForDisallowed, string disallowedRule = null)
        {
            // Starts from the same base record, so a page with no Uri gives null here as well.
            var urlResource = CreateFromPageToCrawl(websiteAuditCrawl, pageToCrawl);

            if (urlResource == null)
            {
                return null;
            }

            // The disallowed statuses override whatever the base record chose, including the
            // external and hreflang statuses.
            urlResource.IndexableStatus = IndexableStatus.Disallowed;
            urlResource.CrawlStatus = CrawlStatus.Disallowed;
            // The content type is guessed only from the URL extension and the source, since no
            // response data is read here.
            IfNotKnownSetContentTypeBasedOnSource(urlResource);

            if (urlResource.ContentType == ContentType.HTML)
            {
                // Disallowed HTML pages are marked as not passing PageRank; other content types
                // leave the field unset.
                urlResource.PassesPageRank = false;
            }

            // Stores the matched rule text when one is given; otherwise the free-text reason fills
            // the same field.
            if (string.IsNullOrEmpty(disallowedRule) == false)
            {
                urlResource.DisallowedByTxtFileDirective = disallowedRule;
            }
            else
            {
                urlResource.DisallowedByTxtFileDirective = reasonForDisallowed;
            }

            return urlResource;
        }

        /// <summary>
        /// Decides whether a page is expected to carry HTML, which CreateSuccessful uses to turn a
        /// missing body into an error. The page must first look like HTML. Internal pages then
        /// qualify only for the listed link, canonical, alternate, seed and sitemap sources, and
        /// external pages only for hreflang sources while InternationalAnalysis is on. For example,
        /// an internal page reached through a StyleSheet link returns false even when the response
        /// is HTML.
        /// </summary>
        bool TreatAsInternalHtml(CrawledPage crawledPage)
        {
            // if the crawled page isn't HTML then it definitely isn't internal HTML
            if (crawledPage.IsHtml() == false)
            {
                return false;
            }

            if (crawledPage.IsInternal)
            {
                switch (crawledPage.Source)
                {
                    case UriSource.Redirect:
                    case UriSource.Anchor:
                    case UriSource.CanonicalHTTPHeader:
                    case UriSource.CanonicalNextHTTPHeader:
                    case UriSource.CanonicalPreviousHTTPHeader:
                    case UriSource.CanonicalLinkResponse:
                    case UriSource.CanonicalNextLink:
                    case UriSource.CanonicalPreviousLink:
                    case UriSource.AMP_HTML_Link:
                    case UriSource.AlternateLink:
                    case UriSource.AlternateHTTPHeader:
                    case UriSource.XMLSitemap:
                    case UriSource.GoogleAnalytics:
                    case UriSource.GoogleSearchAnalytics:
                        // in all of these cases, we know it's HTML
                        return true;
                    case UriSource.CanonicalLinkRendered:
                    case UriSource.UrlList:
                    case UriSource.SeedList:
                        return true;
                    default:
                        return false;
                }
            }

            // external HTML
            if (_configuration.InternationalAnalysis &&
                (crawledPage.Source is UriSource.XMLSitemapHreflang or UriSource.HreflangLink or UriSource.HreflangHTTPHeader))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the full row for a fetched page in a fixed order with early returns. The steps
        /// are: base record, HTTP status, error statuses, exceptions, the expected-HTML check, then
        /// headers, sizes, timing, content type, resource demotion, front-end audit, and finally
        /// the crawl and indexable status. A record returned early keeps only what was set up to
        /// that point, plus a guessed content type.
        /// </summary>
        public UrlResource CreateSuccessful(WebsiteAuditCrawl websiteAuditCrawl, CrawledPage crawledPage)
        {
            // A null page gives null, as does a page with no Uri.
            if (crawledPage == null)
            {
                return null;
            }

            // Declared outside the try so the catch can return whatever was built before an
            // exception; that is null if the failure happened inside CreateFromPageToCrawl.
            UrlResource urlResource = null;

            try
            {
                urlResource = CreateFromPageToCrawl(websiteAuditCrawl, crawledPage);

                if (urlResource == null)
                {
                    return null;
                }

                // When the crawler recorded no times, both values fall back to ones taken from
                // DateTime.Now.
                urlResource.CrawlEnd = crawledPage.CrawlEnd ?? DateTime.Now.AddMilliseconds(-500);
                urlResource.CrawlStart = crawledPage.CrawlStart ?? DateTime.Now;

                // The status stays null when there is no response object, and the error helper
                // treats that as a failed request.
                var statusCode = crawledPage.HttpWebResponse?.StatusCode;

                urlResource.HttpStatus = statusCode == null ? null : (int)statusCode;

                // Missing status codes, and the status codes of 400 and above that the helper
                // handles, finish the record here.
                if (ProcessCrawledPageErrorStatusCode(crawledPage, urlResource, statusCode))
                {
                    IfNotKnownSetContentTypeBasedOnSource(urlResource);
                    return urlResource;
                }

                // Any exception finishes the record here, and only the content type gets a guess.
                if (ProcessCrawledPageExceptions(crawledPage, urlResource))
                {
                    IfNotKnownSetContentTypeBasedOnSource(urlResource);
                    return urlResource;
                }

                // 302 gets its text directly because HttpStatusCode has two names for it, Found
                // and Redirect, and Enum.ToString may return either name for a shared value.
                if (string.IsNullOrEmpty(crawledPage.HttpWebResponse?.StatusDescription))
                {
                    if (urlResource.HttpStatus == 302)
                    {
                        urlResource.HttpStatusDescription = "Found";
                    }
                    else
                    {
                        urlResource.HttpStatusDescription = crawledPage.HttpWebResponse?.StatusCode.ToString().SplitCamelCase();
                    }
                }
                else
                {
                    urlResource.HttpStatusDescription = crawledPage.HttpWebResponse.StatusDescription;
                }

                // HTML CONTENT
                if (TreatAsInternalHtml(crawledPage))
                {
                    urlResource.HasHtml = crawledPage.HasHtml;

                    // if no HTML found (but we would expect it), it's an error
                    if (urlResource.HasHtml == false)
                    {
                        urlResource.ContentType = ContentType.HTML;
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        urlResource.CrawlStatus = CrawlStatus.Error;
                        urlResource.CrawlError = "No HTML content found";

                        return urlResource;
                    }
                }
                // END HTML CONTENT

                if (crawledPage.FileByteSize > 0)
                {
                    urlResource.FileByteSize = crawledPage.FileByteSize.ToKilobytes();
                    urlResource.PageByteSize = urlResource.FileByteSize;
                }

                if (crawledPage.PageByteSize > 0)
                {
                    urlResource.PageByteSize = crawledPage.PageByteSize.ToKilobytes();
                }

                // 500 = error
                if (urlResource.HttpStatus == 500)
                {
                    urlResource.IndexableStatus = IndexableStatus.Error;
                }

                // The first match wins in this order, so "gzip, br" gives Gzipped. A null header
                // leaves Compression unset, because each lifted comparison with null is false.
                var contentEncoding = crawledPage.HttpWebResponse.ContentEncoding;

                if (contentEncoding?.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    urlResource.Compression = Compression.Gzipped;
                }
                else if (contentEncoding?.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    urlResource.Compression = Compression.Deflated;
                }
                else if (contentEncoding?.IndexOf("identity", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    urlResource.Compression = Compression.Identity;
                }
                else if (contentEncoding?.IndexOf("br", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    urlResource.Compression = Compression.Brotli;
                }

                // Dates in 1995 or earlier are not stored, which also skips a default DateTime in
                // year 1. Stored values use the invariant "yyyy-MM-dd HH:mm:ss" format.
                var modified = crawledPage.HttpWebResponse.LastModified;

                if (modified.Year > 1995)
                {
                    urlResource.LastModified = modified.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                // only supported for internal HTML
                if (crawledPage.IsInternal &&
                    crawledPage.IsHtml() &&
                    crawledPage.Data != null)
                {
                    urlResource.Charset = crawledPage.Data.CharSet;

                    if (urlResource.Charset.IsNotNullOrEmpty())
                    {
                        var charsetFromHeaders =
                            crawledPage.HttpWebResponse?.Headers.GetCharsetFromHeaders();
                        urlResource.CharsetInHttpHeaders = charsetFromHeaders.IsNotNullOrEmpty();
                    }
                }

                urlResource.ResponseBodyHash = crawledPage.ResponseBodyHash;

                // A measured TTFB is rounded to whole milliseconds. Without one, 80% of the full
                // request time is used; a 250 ms request gives 200.
                if (crawledPage.TimeToFirstByte > 0)
                {
                    urlResource.TimeToFirstByte = Math.Round(crawledPage.TimeToFirstByte, 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Work out TTFB as a multiple of the full request timing
                    var fullTimeMs = (crawledPage.RequestCompleted - crawledPage.RequestStarted).TotalMilliseconds;
                    urlResource.TimeToFirstByte = Math.Round(fullTimeMs * 0.8, 0, MidpointRounding.AwayFromZero);
                }

                urlResource.JavaScriptErrors = crawledPage.JavaScriptErrorCount;
                urlResource.ConsoleMessages = crawledPage.ConsoleMessageCount;

                // Stores the media type without its parameters, so "text/html; charset=utf-8"
                // becomes "text/html".
                urlResource.HttpContentType = GetMimType(crawledPage);

                if (urlResource.UrlSource == UriSource.AMP_HTML_Link)
                {
                    // this is a hack, it would be better handled in the ContentSniffer
                    // unfortunately though, we are not sure whether the crawl was in AMP/non-AMP mode at the time the URLs were
                    // extracted, so we can't trust that the UrlSource is reliable
                    urlResource.ContentType = (_configuration.EntireSiteIsAmp) ? ContentType.HTML : ContentType.AMP;
                }
                else
                {
                    // Non-HTML responses are sniffed from the source and the media type. Any media
                    // type containing "font" also rewrites UrlSource to FontLink, so a later
                    // source-based fallback yields Font.
                    if (crawledPage.IsHtml())
                    {
                        urlResource.ContentType = ContentType.HTML;
                    }
                    else
                    {
                        urlResource.ContentType =
                            ContentTypeSniffer.Sniff(crawledPage.Source, urlResource.HttpContentType);

                        if (string.IsNullOrEmpty(urlResource.HttpContentType) == false)
                        {
                            if (urlResource.HttpContentType.IndexOf("font", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                urlResource.UrlSource = UriSource.FontLink;
                            }
                        }
                    }

                    // A type the sniffer could not identify falls back to the URL extension and
                    // the source.
                    if (urlResource.ContentType == ContentType.Unknown)
                    {
                        IfNotKnownSetContentTypeBasedOnSource(urlResource);
                    }
                }

                // Takes the Content-Length when it is positive, otherwise 0. AddFileByteSize
                // further down assigns FileByteSize again, so its value is the one returned on the
                // later paths.
                if (crawledPage.HttpWebResponse?.ContentLength > 0)
                {
                    urlResource.FileByteSize = crawledPage.HttpWebResponse.ContentLength.ToKilobytes();
                }
                else
                {
                    urlResource.FileByteSize = 0;
                }

                urlResource.CacheControl = crawledPage.HttpWebResponse.CacheControl;
                urlResource.Connection = crawledPage.HttpWebResponse.Connection;
                urlResource.ETag = crawledPage.HttpWebResponse.ETag;

                // Expires is computed only when Cache-Control is empty or lacks "no-cache".
                // string.Contains is ordinal, so "No-Cache" is not recognised as no-cache.
                if (urlResource.CacheControl.IsNullOrEmpty() == true ||
                    urlResource.CacheControl.Contains("no-cache") == false)
                {
                    var expiresInSeconds = crawledPage.HttpWebResponse.GetExpiresInSeconds(_configuration.PerformanceInsightsEnabled);
                    urlResource.Expires = expiresInSeconds;
                }

                urlResource.Vary = crawledPage.HttpWebResponse.Vary;

                urlResource.HtmlLanguage = crawledPage.HttpWebResponse.ContentLanguage;

                // A null ContentType is treated the same as Unknown here.
                if (urlResource.ContentType == null || urlResource.ContentType == ContentType.Unknown)
                {
                    IfNotKnownSetContentTypeBasedOnSource(urlResource);
                }

                // Pages typed Internal or External whose content turns out to be a static asset,
                // such as an image or a script, are demoted to the matching resource type. That
                // also keeps them from passing PageRank below.
                if (urlResource.UrlType == UrlType.Internal ||
                    urlResource.UrlType == UrlType.External)
                {
                    switch (urlResource.ContentType)
                    {
                        case ContentType.Image:
                        case ContentType.CSS:
                        case ContentType.Video:
                        case ContentType.Plugin:
                        case ContentType.Javascript:
                        case ContentType.Json:
                        case ContentType.Audio:
                        case ContentType.Font:
                        case ContentType.Graphviz:
                        case ContentType.SVG:
                        case ContentType.LayoutImage:
                            urlResource.UrlType = crawledPage.IsInternal ? UrlType.InternalResource : UrlType.ExternalResource;
                            break;
                        default:
                            break;
                    }
                }

                // Only records still typed Internal with HTML content pass PageRank.
                if (urlResource.UrlType == UrlType.Internal &&
                    urlResource.ContentType == ContentType.HTML)
                {
                    urlResource.PassesPageRank = true;
                }

                // Front-end audit data is merged only when both performance insights and the
                // front-end audit are enabled.
                if (_configuration.PerformanceInsightsEnabled &&
                    _configuration.DoFrontEndAudit)
                {
                    LighthouseAudit.ApplyToResourceRow(crawledPage, urlResource, statusCode);
                }

                urlResource.Encoding = crawledPage.Data?.Encoding?.EncodingName;

                // Sets the final file size: the crawler's own size when it is positive, otherwise
                // the length of the parsed HTML or the raw data.
                AddFileByteSize(crawledPage, urlResource);

                // Scale and off-screen data are taken only for images whose natural width and
                // height are each above 1 pixel, so 1x1 images are left out.
                if (urlResource.ContentType == ContentType.Image &&
                    crawledPage.Image != null &&
                    crawledPage.Image.NaturalHeight > 1 &&
                    crawledPage.Image.NaturalWidth > 1)
                {
                    urlResource.IsScaledImage = crawledPage.Image.IsScaled();
                    urlResource.IsOffScreen = crawledPage.Image.OffScreen;
                }

                // An internal HTML page with a 200 status is final here. It becomes Indexable, or
                // Redirects when a redirect type is recorded, and Error when no HTML was
                // downloaded.
                if (crawledPage.IsInternal &&
                    urlResource.ContentType == ContentType.HTML &&
                    statusCode == HttpStatusCode.OK)
                {
                    if (crawledPage.RedirectType != RedirectType.None)
                    {
                        urlResource.CrawlStatus = CrawlStatus.Redirect;
                        urlResource.IndexableStatus = IndexableStatus.Redirects;
                    }
                    else
                    {
                        urlResource.CrawlStatus = CrawlStatus.Success;
                        urlResource.IndexableStatus = IndexableStatus.Indexable;
                    }

                    // post page crawl we should check if we downloaded enough on the page to work out if the page is non-indexable
                    if (crawledPage.HasHtml == false)
                    {
                        urlResource.HasHtml = false;
                        urlResource.CrawlError = "No HTML downloaded";
                        urlResource.CrawlStatus = CrawlStatus.Error;
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        return urlResource;
                    }

                    return urlResource;
                }

                // these will already be set if we deem them non-indexable
                if (statusCode != null)
                {
                    switch (statusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Created:
                        case HttpStatusCode.Accepted:
                        case HttpStatusCode.NonAuthoritativeInformation:
                        case HttpStatusCode.NoContent:
                        case HttpStatusCode.ResetContent:
                        case HttpStatusCode.PartialContent:
                        case HttpStatusCode.NotModified:
                            if (crawledPage.IsInternal == false)
                            {
                                urlResource.CrawlStatus = CrawlStatus.Success;
                                if (urlResource.IndexableStatus == IndexableStatus.ExternalHreflang ||
                                    urlResource.IndexableStatus == IndexableStatus.ExternalAmp)
                                {
                                    break;
                                }
                                urlResource.IndexableStatus = IndexableStatus.External;
                                break;
                            }

                            if (crawledPage.RedirectType == RedirectType.None)
                            {
                                urlResource.CrawlStatus = CrawlStatus.Success;
                                urlResource.IndexableStatus = IndexableStatus.Indexable;
                            }
                            else
                            {
                                urlResource.CrawlStatus = CrawlStatus.Redirect;
                                urlResource.IndexableStatus = IndexableStatus.Redirects;
                            }
                            break;
                        // Redirect codes mark the page as a redirect. RedirectStatus becomes Yes
                        // only while it is still No, so HostChanged or ProtocolChanged from the
                        // base record are kept.
                        case HttpStatusCode.Ambiguous:
                        case HttpStatusCode.Moved:
                        case HttpStatusCode.Found:
                        case HttpStatusCode.RedirectMethod:
                            //300: Multiple Choices
                            //301: Moved Permanently
                            //302: Found (Previously "Moved temporarily")
                            //303: See Other(since HTTP/1.1)
                        case HttpStatusCode.RedirectKeepVerb:
                            // 307: Temporary Redirect(since HTTP/1.1)
                        case HttpStatusCode.PermanentRedirect:
                            // 308: Permanent Redirect
                            urlResource.CrawlStatus = CrawlStatus.Redirect;
                            urlResource.IndexableStatus = IndexableStatus.Redirects;

                            if (urlResource.RedirectStatus == RedirectStatus.No)
                            {
                                urlResource.RedirectStatus = RedirectStatus.Yes;
                            }
                            break;
                        // Access-denied codes leave IndexableStatus as it was. For internal pages
                        // the response headers are checked for CDN or WAF providers, and the
                        // result is stored as a long.
                        case HttpStatusCode.Unauthorized:
                        //401: Unauthorized
                        case HttpStatusCode.PaymentRequired:
                        //402: Payment Required
                        case HttpStatusCode.Forbidden:
                        //403: Forbidden
                        case HttpStatusCode.MethodNotAllowed:
                            //405: Method Not Allowed
                            urlResource.CrawlStatus = CrawlStatus.Forbidden;

                            if (crawledPage.IsInternal)
                            {
                                // there may be CDN/WAF headers which could explain why the URL has been blocked
                                var provider = CdnWafDetector.Detect(crawledPage.HttpWebResponse?.Headers);
                                urlResource.CdnWafProviders = (long)provider;
                            }
                            break;
                        case HttpStatusCode.TooManyRequests:
                            urlResource.CrawlStatus = CrawlStatus.Forbidden;

                            if (crawledPage.IsInternal)
                            {
                                // there may be CDN/WAF headers which could explain why the URL has been blocked
                                var provider = CdnWafDetector.Detect(crawledPage.HttpWebResponse?.Headers);
                                urlResource.CdnWafProviders = (long)provider;
                            }
                            break;
                        case HttpStatusCode.NotFound:
                        //404: Not Found
                        case HttpStatusCode.Gone:
                            //410: Gone
                            urlResource.CrawlStatus = CrawlStatus.NotFound;
                            urlResource.IndexableStatus = IndexableStatus.NotFound;
                            break;
                        // A 408 that reaches this point is recorded as a Timeout crawl with the
                        // text "Timeout".
                        case HttpStatusCode.RequestTimeout:
                            // 408: Request Timeout
                            urlResource.HttpStatus = (int)HttpStatusCode.RequestTimeout;
                            urlResource.HttpStatusDescription = "Timeout";
                            urlResource.CrawlStatus = CrawlStatus.Timeout;
                            urlResource.IndexableStatus = IndexableStatus.Error;
                            break;
                        // Any other code that got this far is recorded as an error.
                        default:
                            urlResource.CrawlStatus = CrawlStatus.Error;
                            urlResource.IndexableStatus = IndexableStatus.Error;
                            break;
                    }
                }
                else
                {
                    //no status code..?
                    urlResource.CrawlStatus = CrawlStatus.Error;
                    urlResource.IndexableStatus = IndexableStatus.Error;
                }
            }
            catch
            {
                return urlResource;
            }

            return urlResource;
        }

        /// <summary>
        /// Sets the crawl data properties of UrlResource based on any exception that occured
        /// </summary>
        /// <param name="crawledPage"></param>
        /// <param name="urlResource"></param>
        /// <param name="statusCode"></param>
        /// <returns>Whether the os fatal - if true, the urlResource has been set with the status code / description / exception</returns>
        static bool ProcessCrawledPageErrorStatusCode(CrawledPage crawledPage, UrlResource urlResource, HttpStatusCode? statusCode)
        {
            // A missing or zero status means there was no response: HttpStatus is set to -1 and
            // the description to "None". A TLS-specific message is used when the exception is a
            // TLS version error and TLS 1.3 is not available on this machine. Here WebException is
            // preferred over Exception.
            if (statusCode == null || statusCode == 0)
            {
                if ((crawledPage.WebException ?? crawledPage.Exception) is { } ex)
                {
                    urlResource.HttpException =
                        Tls13Support.IsTlsVersionException(ex) && Tls13Support.Check() != Tls13Status.Available
                            ? "TLS 1.3 is disabled on this computer. Dalrotix cannot connect to this site due to a TLS connection problem. Enable TLS 1.3 on this PC and try again. Visit https://support.vendor.example/articles/tls-1-3-connection-errors for instructions."
                            : "No Status Code Returned";
                }
                else
                {
                    urlResource.HttpException = "No Status Code Returned";
                }

                urlResource.HttpStatus = -1;
                urlResource.HttpStatusDescription = "None";
                urlResource.CrawlStatus = CrawlStatus.Error;
                urlResource.IndexableStatus = IndexableStatus.Error;
                return true;
            }

            // HttpStatusCode compares by its numeric value, so any code below 400 returns false
            // and processing continues in the caller.
            if (statusCode < HttpStatusCode.BadRequest)
            {
                // if it's under 400 there is no error
                return false;
            }

            // 400: Bad Request
            // 401: Unauthorized
            // 402: Payment Required
            // 403: Forbidden
            // 404: Not Found
            // 405: Method Not Allowed
            // 406: Not Acceptable
            //407: Proxy Authentication Required
            // 408: Request Timeout
            // 409: Conflict
            // 410: Gone
            // 500 Internal Server Error
            // 501 Not Implemented
            // 502 Bad Gateway
            // 503 Service Unavailable
            // 504 Gateway Timeout
            // 505 HTTP Version Not Supported

            if (statusCode != null)
            {
                // Only these six statuses end processing. Other codes of 400 or more, such as 400,
                // 402, 405, 408 and 500, return false so the caller keeps filling the record.
                // HttpStatus was already set by the caller; 404 and 410 write the same number
                // again.
                switch (statusCode)
                {
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.Gone:
                        urlResource.HttpStatus = (int)statusCode;
                        urlResource.HttpStatusDescription = statusCode.ToString().SplitCamelCase();
                        urlResource.IndexableStatus = IndexableStatus.NotFound;
                        urlResource.CrawlStatus = CrawlStatus.NotFound;
                        break;

                    case HttpStatusCode.Unauthorized:
                        urlResource.HttpStatusDescription = "Unauthorized";
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        urlResource.CrawlStatus = CrawlStatus.Error;
                        break;
                    case HttpStatusCode.NotImplemented:
                        urlResource.HttpStatusDescription = "Not Implemented";
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        urlResource.CrawlStatus = CrawlStatus.Error;
                        break;
                    case HttpStatusCode.TooManyRequests:
                        urlResource.HttpStatusDescription = statusCode.ToString().SplitCamelCase();
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        urlResource.CrawlStatus = CrawlStatus.Error;
                        break;
                    // Forbidden is the only code here with its own crawl status; its
                    // IndexableStatus is still Error.
                    case HttpStatusCode.Forbidden:
                        urlResource.HttpStatusDescription = statusCode.ToString().SplitCamelCase();
                        urlResource.IndexableStatus = IndexableStatus.Error;
                        urlResource.CrawlStatus = CrawlStatus.Forbidden;
                        break;
                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the crawl data properties of UrlResource based on any exception that occured
        /// </summary>
        /// <param name="crawledPage"></param>
        /// <param name="urlResource"></param>
        /// <returns>Whether there was an exception - if true, the urlResource has been set with the status code / description / exception</returns>
        static bool ProcessCrawledPageExceptions(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (crawledPage.Exception == null &&
                crawledPage.WebException == null)
            {
                return false;
            }

            // Exception is preferred over WebException here, the reverse of the order used in the
            // status helper.
            var exception = crawledPage.Exception ?? crawledPage.WebException;

            urlResource.HttpException = ExceptionUtils.GetUserFriendlyMessage(exception);

            // The raw message is matched by text, and the first match wins: timeout words, then
            // "404" or "not found", then "410" or "gone". For example, "The remote server returned
            // an error: (404) Not Found." gives HttpStatus 404 and NotFound.
            if (exception.Message.IndexOf("time out", StringComparison.OrdinalIgnoreCase) > -1 ||
                exception.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) > -1 ||
                exception.Message.IndexOf("timed_out", StringComparison.OrdinalIgnoreCase) > -1)
            {
                urlResource.HttpStatus = 408;
                urlResource.HttpStatusDescription = "Timeout";
                urlResource.CrawlStatus = CrawlStatus.Timeout;
                urlResource.IndexableStatus = IndexableStatus.Error;
            }
            else if (exception.Message.IndexOf("404", StringComparison.OrdinalIgnoreCase) > -1 ||
                     exception.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) > -1)
            {
                urlResource.HttpStatus = 404;
                urlResource.HttpStatusDescription = HttpStatusCode.NotFound.ToString().SplitCamelCase();
                urlResource.CrawlStatus = CrawlStatus.NotFound;
                urlResource.IndexableStatus = IndexableStatus.NotFound;
            }
            else if (exception.Message.IndexOf("410", StringComparison.OrdinalIgnoreCase) > -1 ||
                     exception.Message.IndexOf("gone", StringComparison.OrdinalIgnoreCase) > -1)
            {
                urlResource.HttpStatus = 410;
                urlResource.HttpStatusDescription = HttpStatusCode.Gone.ToString().SplitCamelCase();
                urlResource.CrawlStatus = CrawlStatus.NotFound;
                urlResource.IndexableStatus = IndexableStatus.NotFound;
            }
            else
            {
                // basically everything is an error
                urlResource.CrawlStatus = CrawlStatus.Error;
                urlResource.IndexableStatus = IndexableStatus.Error;
            }

            // The caller stops processing after this, so these fields are kept.
            return true;
        }

        /// <summary>
        /// Uses the crawler's byte count when it is positive, or when there is no parsed data to
        /// measure. Otherwise it measures the HTML text length or the raw data length. With a
        /// FileByteSize of 0 and parsed HTML, the HTML string's character count is used, not its
        /// encoded bytes.
        /// </summary>
        static void AddFileByteSize(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (crawledPage.FileByteSize > 0 || crawledPage.Data == null)
            {
                urlResource.FileByteSize = crawledPage.FileByteSize.ToKilobytes();
            }
            else
            {
                urlResource.FileByteSize = crawledPage.Data.HasHtml
                    ? crawledPage.Data.HtmlDocument.Html.Length.ToKilobytes()
                    : crawledPage.Data.DataLength.ToKilobytes();
            }
        }

        /// <summary>
        /// Cuts the header at the first ';', so "application/json;charset=utf-8" gives
        /// "application/json". An empty value, "unknown", a value with no ';', or a ';' at position
        /// 0 is returned unchanged.
        /// </summary>
        private static string GetMimType(CrawledPage crawledPage)
        {
            var mime = crawledPage.HttpWebResponse.ContentType.AsSpan();

            if (mime.Length > 0 &&
                mime.Equals("unknown".AsSpan(), StringComparison.OrdinalIgnoreCase) == false)
            {
                //sometimes with charsets, etc, so we can take the first bit
                var idx = mime.IndexOf(MemoryReducers.Char.SemiColon);

                if (idx > 0)
                {
                    return mime[..idx].ToString();
                }
            }

            return crawledPage.HttpWebResponse.ContentType;
        }

        /// <summary>
        /// Guesses a content type without response data, from the URL and how it was found.
        /// ScriptImage is checked first, then an HTML file extension, then a per-source table.
        /// Sources not listed in the table end as Unknown.
        /// </summary>
        void IfNotKnownSetContentTypeBasedOnSource(UrlResource urlResource)
        {
            // Checked before the extension test, so a ScriptImage URL is never taken as HTML.
            if (urlResource.UrlSource == UriSource.ScriptImage)
            {
                urlResource.ContentType = ContentType.LayoutImage;
                return;
            }

            if (UriHelper.IsHtmlExtension(urlResource.Uri))
            {
                urlResource.ContentType = ContentType.HTML;
                return;
            }

            switch (urlResource.UrlSource)
            {
                case UriSource.AMP_HTML_Link:
                    urlResource.ContentType = _configuration.EntireSiteIsAmp
                        ? ContentType.HTML
                        : ContentType.AMP;
                    break;
                case UriSource.Anchor:
                case UriSource.AnchorInContent:
                case UriSource.XMLSitemap:
                case UriSource.XMLSitemapHreflang:
                case UriSource.UrlList:
                case UriSource.SeedList:
                    // NOTE: the source is an anchor or XML sitemap URL, but the URL extension might be off, e.g. there's no file extension

                    if (UriHelper.IsHtmlExtension(urlResource.Uri))
                    {
                        urlResource.ContentType = ContentType.HTML;
                        break;
                    }

                    // http://stackoverflow.com/questions/10054411/best-way-to-find-a-file-content-type

                    var mime = UriHelper.MimeType(urlResource.Uri, "application/octet-stream");

                    if (mime.IndexOf("image", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        urlResource.ContentType = ContentType.Image;
                    }
                    else if (mime.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        urlResource.ContentType = ContentType.PDF;
                    }
                    else if (mime.IndexOf("zip", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        urlResource.ContentType = ContentType.Zip;
                    }
                    else if (mime.IndexOf("html", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        urlResource.ContentType = ContentType.HTML;
                    }
                    else
                    {
                        if (urlResource.HttpStatus != null)
                        {
                            if (urlResource.HttpStatus.Value.IsOk())
                            {
                                urlResource.ContentType = ContentType.Download;
                            }
                            else
                            {
                                urlResource.ContentType = ContentType.HTML;
                            }
                        }
                        else
                        {
                            urlResource.ContentType = ContentType.HTML;
                        }
                    }
                    break;
                // These page-level sources always default to HTML, whatever the URL extension.
                case UriSource.Root:
                case UriSource.CanonicalHTTPHeader:
                case UriSource.CanonicalNextHTTPHeader:
                case UriSource.CanonicalPreviousHTTPHeader:
                case UriSource.CanonicalLinkResponse:
                case UriSource.CanonicalNextLink:
                case UriSource.CanonicalPreviousLink:
                case UriSource.HreflangLink:
                case UriSource.HreflangHTTPHeader:
                case UriSource.AlternateLink:
                case UriSource.AlternateHTTPHeader:
                case UriSource.GoogleAnalytics:
                case UriSource.GoogleSearchAnalytics:
                case UriSource.CanonicalLinkRendered:
                    urlResource.ContentType = ContentType.HTML;
                    break;
                case UriSource.IframeOrAjax:
                    urlResource.ContentType = ContentType.HTML;
                    break;
                case UriSource.StyleSheet:
                    urlResource.ContentType = ContentType.CSS;
                    break;
                case UriSource.ImageTag:
                case UriSource.AMPImageTag:
                case UriSource.StyleSheetImage:
                case UriSource.IconImage:
                case UriSource.PictureTag:
                case UriSource.FaviconImage:
                case UriSource.ImageSrcSet:
                case UriSource.PictureSrcSet:
                    urlResource.ContentType = ContentType.Image;
                    break;
                case UriSource.ScriptImage:
                    urlResource.ContentType = ContentType.LayoutImage;
                    break;
                case UriSource.AMPVideoTag:
                case UriSource.VideoTag:
                    urlResource.ContentType = ContentType.Video;
                    break;
                case UriSource.AMPAudioTag:
                case UriSource.AudioTag:
                    urlResource.ContentType = ContentType.Audio;
                    break;
                case UriSource.PluginTag:
                    urlResource.ContentType = ContentType.Plugin;
                    break;
                case UriSource.FontLink:
                    urlResource.ContentType = ContentType.Font;
                    break;
                case UriSource.Javascript:
                case UriSource.Ajax:
                    urlResource.ContentType = ContentType.Javascript;
                    break;
                default:
                    urlResource.ContentType = ContentType.Unknown;
                    break;
            }
        }
    }
}
