/*
 * Works out a page's indexability, canonical, pagination, AMP and hreflang signals and copies them
 * onto its UrlResource. Analyze collects these signals into a RobotsAnalyzerResults object from
 * four sources: the robots.txt verdict, X-Robots-Tag and Link headers, the raw response DOM and
 * the rendered DOM. When the crawler type is Web, it also compares the raw DOM against the
 * rendered one. GetIndexableStatus and SetIfPassesPageRank then derive summary values, and
 * BindRobotsAnalyzerResults copies the scalar fields onto the UrlResource. Analyze stores the
 * configuration that GetUri reads, and the link helpers resolve hrefs through GetUri, so Analyze
 * must set it before any of them run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using CsQuery;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.GeoLocation;
using Dalrotix.Core.Http;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Urls;
using InternalHelper = Dalrotix.Core.Crawler.InternalHelper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// Each Analyze call overwrites _configuration and builds a fresh results object, so between
    /// calls an instance keeps only the robots.txt snapshot, the root URI and the last
    /// configuration.
    /// </summary>
    internal class RobotsAnalyzer
    {
        /// <summary>
        /// Hreflang values are upper-cased before comparison with this constant, so any casing of
        /// x-default matches.
        /// </summary>
        private const string XDefault = "X-DEFAULT";
        private readonly Uri _rootUri;
        /// <summary>
        /// Null when no robots.txt was supplied; TxtFileFound mirrors that, and the robots.txt
        /// stage is skipped without it.
        /// </summary>
        private readonly SchedulerRobotsDotText _robotsDotText;
        /// <summary>
        /// Assigned at the start of each Analyze. GetUri reads it, so GetUri and every helper given
        /// GetUri depend on Analyze having run first.
        /// </summary>
        private IWebsiteAuditorConfiguration _configuration;

        /// <summary>
        /// Initialised from whether a robots.txt object was passed; Analyze consults robots.txt
        /// only while this is true.
        /// </summary>
        public bool TxtFileFound { get; set; }

        private RobotsAnalyzer() { }

        /// <summary>
        /// Stores the robots.txt snapshot and root URI; TxtFileFound becomes true exactly when the
        /// snapshot is non-null.
        /// </summary>
        public RobotsAnalyzer(SchedulerRobotsDotText robotsDotText, Uri rootUri)
        {
            _rootUri = rootUri;
            _robotsDotText = robotsDotText;
            TxtFileFound = _robotsDotText != null;
        }

        /// <summary>
        /// Overload for a crawled page: it unpacks the URI, response and both DOMs and uses the
        /// configured robots.txt user agent as the bot name, with isResource left false.
        /// </summary>
        public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource)
        {
            Analyze(
                configuration,
                urlResource,
                crawledPage.Uri,
                crawledPage.HttpWebResponse,
                crawledPage.ResponseDom,
                crawledPage.RenderedDom,
                configuration.RobotsDotTextUserAgentString
            );
        }

        /// <summary>
        /// Fills a RobotsAnalyzerResults in stages, then binds it to urlResource. The robots.txt
        /// and HTTP header stages always run. The meta robots, canonical, pagination, alternate,
        /// AMP and hreflang stages run only when a rendered DOM exists. botName selects which
        /// robots.txt rules and X-Robots-Tag headers apply. isResource true, or a null or empty
        /// rendered DOM, ends the method right after the header stage.
        /// </summary>
        public void Analyze(IWebsiteAuditorConfiguration configuration, UrlResource urlResource, Uri uri, IHttpWebResponseWrapper httpWebResponseWrapper, CQ responseDom, CQ renderedDom, string botName = null, bool isResource = false)
        {
            // A null or empty bot name becomes the wildcard agent '*'. This also affects
            // X-Robots-Tag matching, where the header value is searched for the bot name.
            if ( string.IsNullOrEmpty(botName) )
            {
                botName = "*";
            }

            // External hreflang targets keep their existing indexable status during binding and
            // get no alternate count.
            var externalHreflang = urlResource.UrlType == UrlType.ExternalHreflang;

            _configuration = configuration;
            // The page's internal flag gates several canonical checks below; the homepage,
            // internal-canonical and scheme tests all require it.
            var isInternalUri = InternalHelper.IsInternal(configuration, uri, out _);
            var robotsAnalyzerResults = new RobotsAnalyzerResults();
            // Starts true, but SetIfPassesPageRank recomputes it before binding on both exit
            // paths.
            robotsAnalyzerResults.PassesPageRank = true;

            try
            {
                // raw URL
                var fullUrl = uri.ToFullUrl();

                // robots.txt
                if ( TxtFileFound )
                {
                    string directive;

                    // With subdomains treated as internal, the robots.txt lookup receives the Uri,
                    // configuration and internal flag; otherwise it matches only the full URL
                    // string.
                    if ( configuration.SubdomainsTreatedAsInternal )
                    {
                        robotsAnalyzerResults.DisallowedByTxtFile = !_robotsDotText.IsUrlAllowed(
                            uri,
                            configuration,
                            botName,
                            isInternalUri,
                            out directive
                        );
                    }
                    else
                    {
                        robotsAnalyzerResults.DisallowedByTxtFile = !_robotsDotText.IsUrlAllowed(
                            fullUrl,
                            botName,
                            out directive
                        );
                    }

                    // The matching directive is kept only for disallowed URLs, and an empty
                    // directive is stored as null rather than an empty string.
                    if ( robotsAnalyzerResults.DisallowedByTxtFile == true )
                    {
                        robotsAnalyzerResults.DisallowedByTxtFileDirective = !string.IsNullOrEmpty(directive)
                            ? directive
                            : null;
                    }
                }

                // http headers / response
                robotsAnalyzerResults.CanonicalUrls = new List<CanonicalUrl>();
                // Holds the first header canonical, which is compared later with the first
                // rendered link canonical.
                CanonicalUrl httpCanonicalUrl = null;
                if ( httpWebResponseWrapper != null )
                {
                    // With IgnoreNoindex set, HttpNoindex stays null and Noindex is never assigned
                    // here or in the meta stage, so no noindex status can result.
                    if ( !configuration.IgnoreNoindex )
                    {
                        robotsAnalyzerResults.HttpNoindex = HasHttpNoindex(httpWebResponseWrapper, botName);
                        // HasHttpNoindex returns null when no X-Robots-Tag header applies;
                        // comparing with true turns that null into false.
                        robotsAnalyzerResults.Noindex = robotsAnalyzerResults.HttpNoindex == true;
                    }
                    
                    // Resources skip nofollow and canonical detection; only the noindex header is
                    // checked for them.
                    if ( !isResource )
                    {
                        robotsAnalyzerResults.HttpNofollow = HasHttpNofollow(httpWebResponseWrapper, botName);
                        // Seeds Nofollow from the header alone. The meta stage replaces it with
                        // the combined value unless nofollow handling is switched off for staging.
                        robotsAnalyzerResults.Nofollow = robotsAnalyzerResults.HttpNofollow;

                        // Header canonicals go into CanonicalUrls first, so CanonicalUrls[0] below
                        // prefers a Link header canonical over a link element.
                        var headerCanonicals = HttpCanonicalUrls(httpWebResponseWrapper, uri, GetUri);
                        robotsAnalyzerResults.CanonicalUrls.AddRange(headerCanonicals);

                        // These counts cover the header-only case and are recomputed after
                        // rendered link canonicals are appended.
                        robotsAnalyzerResults.CanonicalHttpHeaderCount = headerCanonicals.Count;
                        robotsAnalyzerResults.CanonicalCount = robotsAnalyzerResults.CanonicalUrls.Count;
                        robotsAnalyzerResults.CanonicalFoundMoreThanOnce = robotsAnalyzerResults.CanonicalCount > 1;
                        robotsAnalyzerResults.CanonicalFound = robotsAnalyzerResults.CanonicalCount > 0;

                        if ( headerCanonicals.Count > 0 )
                        {
                            httpCanonicalUrl = headerCanonicals[0];
                        }
                    }
                }

                // dom
                if ( isResource || renderedDom == null || renderedDom.Length == 0 )
                {
                    robotsAnalyzerResults.IndexableStatus = GetIndexableStatus(httpWebResponseWrapper, robotsAnalyzerResults);

                    SetIfPassesPageRank(robotsAnalyzerResults);
                    BindRobotsAnalyzerResults(configuration, urlResource, robotsAnalyzerResults, externalHreflang);

                    return;
                }

                // rendered meta
                var robotsMetaInBody = renderedDom
                    .Select("body meta[name='robots']")
                    .Not("iframe meta"); // specifically filter out iframe directives

                robotsAnalyzerResults.RobotsMetaInBody = robotsMetaInBody.Length > 0;

                // response meta counters
                var responseMetaElements = responseDom.Select("meta[name='robots']");

                // The counters start at 0 when any robots meta exists and at -1 when none does.
                // This lets later code tell 'no tag' (-1, which leaves MetaNoindex null) from
                // 'tags without noindex' (0, which gives false).
                var metaNoindexCount = responseMetaElements.Length > 0 ? 0 : -1;
                var metaNofollowCount = responseMetaElements.Length > 0 ? 0 : -1;

                // Elements without a content attribute, or with empty content, count toward the
                // tag total but add nothing to either counter.
                for ( var index = 0; index < responseMetaElements.Length; index++ )
                {
                    var element = responseMetaElements[index];
                    if ( element.HasAttribute("content") )
                    {
                        var content = element.Attributes["content"];

                        if ( !string.IsNullOrEmpty(content) )
                        {
                            // Matching is by substring, ignoring case. Content 'noindex, nofollow'
                            // adds one to each counter, and two tags each saying noindex give a
                            // noindex count of 2.
                            if ( content.IndexOf("noindex", StringComparison.InvariantCultureIgnoreCase) > -1 )
                            {
                                metaNoindexCount++;
                            }

                            if ( content.IndexOf("nofollow", StringComparison.InvariantCultureIgnoreCase) > -1 )
                            {
                                metaNofollowCount++;
                            }

                            // The value 'none' stands for both noindex and nofollow, so it raises
                            // both counters.
                            if ( content.IndexOf("none", StringComparison.InvariantCultureIgnoreCase) > -1 )
                            {
                                metaNoindexCount++;
                                metaNofollowCount++;
                            }
                        }
                    }
                }

                if ( !configuration.IgnoreNoindex )
                {
                    // Left null when the response DOM had no robots meta, so binding sees no meta
                    // location.
                    if ( metaNoindexCount > -1 )
                    {
                        robotsAnalyzerResults.MetaNoindex = metaNoindexCount > 0;
                    }

                    // Combines both sources; a null on either side counts as not set.
                    robotsAnalyzerResults.Noindex = robotsAnalyzerResults.HttpNoindex == true ||
                                                    robotsAnalyzerResults.MetaNoindex == true;

                    if ( robotsAnalyzerResults.Noindex == true )
                    {
                        // Counts every noindex signal: two meta tags, or one meta tag plus the
                        // header. For example, metaNoindexCount 1 with HttpNoindex true gives
                        // true, while metaNoindexCount 1 alone gives false.
                        robotsAnalyzerResults.NoindexFoundMoreThanOnce = metaNoindexCount > 1 ||
                                                                         (metaNoindexCount == 1 &&
                                                                          robotsAnalyzerResults.HttpNoindex == true);

                        // Both flags must be known. HttpNoindex is null when no X-Robots-Tag
                        // applied, and MetaNoindex is null when the response DOM had no robots
                        // meta.
                        if ( robotsAnalyzerResults.HttpNoindex.HasValue && robotsAnalyzerResults.MetaNoindex.HasValue )
                        {
                            robotsAnalyzerResults.NoindexFoundInMetaAndHttpheader = robotsAnalyzerResults.HttpNoindex == true &&
                                                                                    robotsAnalyzerResults.MetaNoindex == true;

                            // Stored as the negation of the both-sources flag. For example, a
                            // header noindex with MetaNoindex false gives both-sources false and
                            // differs true.
                            robotsAnalyzerResults.NoindexFoundInMetaAndHttpheaderDiffers = robotsAnalyzerResults.NoindexFoundInMetaAndHttpheader is null
                                ? null
                                : !robotsAnalyzerResults.NoindexFoundInMetaAndHttpheader;
                        }
                    }
                }

                // On a staging site that follows internal nofollow links, meta nofollow is not
                // evaluated and Nofollow keeps the header value set earlier.
                if ( !(configuration.IsStagingSite && configuration.FollowInternalNofollowLinks) )
                {
                    if ( metaNofollowCount > -1 )
                    {
                        robotsAnalyzerResults.MetaNofollow = metaNofollowCount > 0;
                    }

                    robotsAnalyzerResults.Nofollow = robotsAnalyzerResults.HttpNofollow == true ||
                                                     robotsAnalyzerResults.MetaNofollow == true;

                    if ( robotsAnalyzerResults.Nofollow == true )
                    {
                        // Uses the same counting rule as noindex: more than one meta nofollow, or
                        // one meta nofollow plus the header.
                        robotsAnalyzerResults.NofollowFoundMoreThanOnce = metaNofollowCount > 1 ||
                                                                          (metaNofollowCount == 1 &&
                                                                           robotsAnalyzerResults.HttpNofollow == true);

                        if ( robotsAnalyzerResults.HttpNofollow.HasValue && robotsAnalyzerResults.MetaNofollow.HasValue )
                        {
                            robotsAnalyzerResults.NofollowFoundInMetaAndHttpheader =
                                robotsAnalyzerResults.HttpNofollow == true &&
                                robotsAnalyzerResults.MetaNofollow == true;

                            robotsAnalyzerResults.NofollowFoundInMetaAndHttpHeaderDiffers =
                                robotsAnalyzerResults.NofollowFoundInMetaAndHttpheader is null
                                    ? null
                                    : !robotsAnalyzerResults.NofollowFoundInMetaAndHttpheader;
                        }
                    }
                }

                // The raw-versus-rendered meta comparison runs only for the Web crawler type. The
                // rendered counters follow the same -1/0 convention as the response counters, so
                // the two can be compared directly.
                if (configuration.CrawlerType == CrawlerType.Web)
                {
                    var renderedMetaElements = renderedDom.Select("meta[name='robots']");

                    var renderedMetaNoindexCount = renderedMetaElements.Length > 0 ? 0 : -1;
                    var renderedMetaNofollowCount = renderedMetaElements.Length > 0 ? 0 : -1;

                    for (var index = 0; index < renderedMetaElements.Length; index++)
                    {
                        var element = renderedMetaElements[index];
                        if (element.HasAttribute("content"))
                        {
                            var content = element.Attributes["content"];

                            if (!string.IsNullOrEmpty(content))
                            {
                                if (content.IndexOf("noindex", StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    renderedMetaNoindexCount++;
                                }

                                if (content.IndexOf("nofollow", StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    renderedMetaNofollowCount++;
                                }

                                if (content.IndexOf("none", StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    renderedMetaNoindexCount++;
                                    renderedMetaNofollowCount++;
                                }
                            }
                        }
                    }

                    // The first matching case wins. One tag in the response and two rendered gives
                    // Duplicated. One and one with noindex counts 1 and 0 gives Modified. Zero and
                    // zero leaves the status unset, because both counters are -1.
                    if (responseMetaElements.Length == 0 && renderedMetaElements.Length > 0)
                    {
                        robotsAnalyzerResults.MetaRenderStatus = RenderedStatus.Created;
                    }
                    else if (responseMetaElements.Length > 0 && renderedMetaElements.Length == 0)
                    {
                        robotsAnalyzerResults.MetaRenderStatus = RenderedStatus.Deleted;
                    }
                    else if (responseMetaElements.Length > 0 && renderedMetaElements.Length > responseMetaElements.Length)
                    {
                        robotsAnalyzerResults.MetaRenderStatus = RenderedStatus.Duplicated;
                    }
                    else if (renderedMetaNoindexCount != metaNoindexCount ||
                             renderedMetaNofollowCount != metaNofollowCount)
                    {
                        robotsAnalyzerResults.MetaRenderStatus = RenderedStatus.Modified;
                    }

                    // Only the first tag's content is kept for each DOM.
                    if (responseMetaElements.Length > 0)
                    {
                        robotsAnalyzerResults.MetaRobotsResponse = responseMetaElements[0].GetAttribute("content");
                    }
                    
                    if (renderedMetaElements.Length > 0)
                    {
                        robotsAnalyzerResults.MetaRobotsRendered = renderedMetaElements[0].GetAttribute("content");
                    }
                }

                // rendered canonicals
                var bodyCanonicalUrls = LinkCanonicalUrls(renderedDom, uri, HasRelCanonical, GetUri);

                // They are appended after header canonicals, so CanonicalCount is the sum of both
                // sources. For example, one Link header canonical plus one link element give
                // CanonicalCount 2 and CanonicalFoundMoreThanOnce true.
                if ( bodyCanonicalUrls.Count > 0 )
                {
                    robotsAnalyzerResults.CanonicalUrls.AddRange(bodyCanonicalUrls);

                    robotsAnalyzerResults.CanonicalCount = robotsAnalyzerResults.CanonicalUrls.Count;
                    robotsAnalyzerResults.CanonicalFoundMoreThanOnce = robotsAnalyzerResults.CanonicalCount > 1;
                    robotsAnalyzerResults.CanonicalFound = robotsAnalyzerResults.CanonicalCount > 0;

                    robotsAnalyzerResults.CanonicalLinkCount = bodyCanonicalUrls.Count;
                }

                // This select covers every link in the rendered DOM, wider than the "head link"
                // scope of LinkCanonicalUrls, so a canonical only in the body counts too.
                var canonicals = renderedDom.Select("link").Count(HasRelCanonical);
                robotsAnalyzerResults.CanonicalOutsideOfHead = canonicals > bodyCanonicalUrls.Count;

                // raw canonicals
                var headCanonicalUrls = LinkCanonicalUrls(responseDom, uri, HasRelCanonical, GetUri);

                if ( headCanonicalUrls.Count == 0 && bodyCanonicalUrls.Count > 0 )
                {
                    robotsAnalyzerResults.CanonicalOnlyFoundInRenderedDom = true;
                }

                // Stays empty when no usable canonical exists; the AMP and hreflang stages later
                // test it for emptiness.
                var firstCanonicalUrl = string.Empty;
                if ( robotsAnalyzerResults.CanonicalUrls.Count > 0 )
                {
                    // This is a header canonical when one exists, otherwise the first rendered
                    // link canonical.
                    var canonicalUrl = robotsAnalyzerResults.CanonicalUrls[0];

                    if ( canonicalUrl.Url.IsNotNullOrEmpty() )
                    {
                        // A null result here sends the first canonical to the malformed branch
                        // below.
                        var canonicalUri = UriUtilities.Create(canonicalUrl.Url);

                        if ( canonicalUri != null )
                        {
                            firstCanonicalUrl = canonicalUri.ToFullUrl();
                            robotsAnalyzerResults.CanonicalUrl = firstCanonicalUrl;
                            // A URL that parses but is not http or https still counts as
                            // malformed.
                            robotsAnalyzerResults.CanonicalIsMalformedOrEmpty = !firstCanonicalUrl.IsHttpUrl();
                            robotsAnalyzerResults.CanonicalIsRelativeUrl = canonicalUrl.IsRelative;

                            robotsAnalyzerResults.CanonicalPointsToHomepage = isInternalUri &&
                                                                              uri.PathAndQuery != "/" &&
                                                                              canonicalUri.PathAndQuery == "/";

                            // This short-circuits on an external page, so any external page's
                            // canonical is treated as external.
                            var isInternalCanonical = isInternalUri && InternalHelper.IsInternal(
                                configuration,
                                canonicalUri,
                                out _
                            );

                            robotsAnalyzerResults.CanonicalPointsToExternalUrl = !isInternalCanonical;

                            // Scheme mismatches are flagged only for internal canonicals. An https
                            // page whose canonical uses http sets CanonicalPointsToHttp.
                            if ( isInternalCanonical )
                            {
                                if ( uri.Scheme == "https" && canonicalUri.Scheme == "http" )
                                {
                                    robotsAnalyzerResults.CanonicalPointsToHttp = true;
                                }
                                else if ( uri.Scheme == "http" && canonicalUri.Scheme == "https" )
                                {
                                    robotsAnalyzerResults.CanonicalPointsToHttps = true;
                                }
                            }

                            if ( robotsAnalyzerResults.CanonicalPointsToExternalUrl == false )
                            {
                                // Equality is tested on 64-bit hashes of the normalised full URLs
                                // rather than on the strings themselves.
                                var hash = firstCanonicalUrl.GetInt64HashCode();
                                var fullUrlHash = fullUrl.GetInt64HashCode();

                                var pointsToAnotherUrl = !(fullUrlHash == hash);

                                // compare encoded and non-encoded forms of the same URL
                                if ( pointsToAnotherUrl )
                                {
                                    // When exactly one side contains '%', that side is URL-decoded
                                    // and hashed again, so /a%20b and /a b compare as the same
                                    // URL. When both or neither contain '%', the first comparison
                                    // stands.
                                    if ( firstCanonicalUrl.IndexOf('%') > -1 && fullUrl.IndexOf('%') == -1 )
                                    {
                                        var decodedHash = HttpUtility.UrlDecode(firstCanonicalUrl).GetInt64HashCode();
                                        pointsToAnotherUrl = !(fullUrlHash == decodedHash);
                                    }
                                    else if ( firstCanonicalUrl.IndexOf('%') == -1 && fullUrl.IndexOf('%') > -1 )
                                    {
                                        pointsToAnotherUrl = !(HttpUtility.UrlDecode(fullUrl).GetInt64HashCode() == hash);
                                    }
                                }

                                robotsAnalyzerResults.CanonicalPointsToAnotherUrl = pointsToAnotherUrl;
                            }
                            else if ( robotsAnalyzerResults.CanonicalPointsToExternalUrl == true )
                            {
                                robotsAnalyzerResults.CanonicalPointsToAnotherUrl = true;
                            }

                            // Only the second entry is compared. It is normalised through
                            // ToFullUrl when it parses; otherwise its raw text is compared with
                            // the normalised first URL.
                            if ( robotsAnalyzerResults.CanonicalUrls.Count > 1 )
                            {
                                var secondCanonicalUrl = robotsAnalyzerResults.CanonicalUrls[1];
                                var secondFirstCanonicalUrl = secondCanonicalUrl.Url;

                                if ( secondCanonicalUrl.Url.IsNotNullOrEmpty() )
                                {
                                    var secondCanonicaUri = UriUtilities.Create(secondFirstCanonicalUrl);

                                    if ( secondCanonicaUri != null )
                                    {
                                        secondFirstCanonicalUrl = secondCanonicaUri.ToFullUrl();
                                    }
                                }

                                robotsAnalyzerResults.CanonicalFoundMoreThanOnceAndDiffers =
                                    firstCanonicalUrl != secondFirstCanonicalUrl;
                            }
                        }

                        // The raw-DOM canonical is compared with the chosen first canonical, which
                        // may come from a header. A header canonical that differs from the raw
                        // link therefore also sets ResponseAndRenderedCanonicalDiffer.
                        if ( headCanonicalUrls.Count > 0 )
                        {
                            var headCanonicalUrl = headCanonicalUrls[0];
                            if ( canonicalUrl.Url.IsNotNullOrEmpty() )
                            {
                                var headCanonicaUri = UriUtilities.Create(headCanonicalUrl.Url);

                                if ( headCanonicaUri != null )
                                {
                                    var responseCanonicalUrl = headCanonicaUri.ToFullUrl();
                                    robotsAnalyzerResults.ResponseCanonicalUrl = responseCanonicalUrl;

                                    if ( firstCanonicalUrl != responseCanonicalUrl )
                                    {
                                        robotsAnalyzerResults.ResponseAndRenderedCanonicalDiffer = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The first canonical had an empty URL or did not parse.
                        robotsAnalyzerResults.CanonicalIsMalformedOrEmpty = true;
                    }
                }

                // Uses the same first-match-wins order as the meta render status, applied to head
                // canonical counts of the raw and rendered DOM. Modified compares only the first
                // URLs, by exact string equality.
                if (configuration.CrawlerType == CrawlerType.Web)
                {
                    if (headCanonicalUrls.Count == 0 && bodyCanonicalUrls.Count > 0)
                    {
                        robotsAnalyzerResults.CanonicalRenderStatus = RenderedStatus.Created;
                    }
                    else if (headCanonicalUrls.Count > 0 && bodyCanonicalUrls.Count == 0)
                    {
                        robotsAnalyzerResults.CanonicalRenderStatus = RenderedStatus.Deleted;
                    }
                    else if (headCanonicalUrls.Count > 0 &&
                             bodyCanonicalUrls.Count > headCanonicalUrls.Count)
                    {
                        robotsAnalyzerResults.CanonicalRenderStatus = RenderedStatus.Duplicated;
                    }
                    else if (headCanonicalUrls.Count > 0 && bodyCanonicalUrls.Count > 0 &&
                             !headCanonicalUrls[0].Url.Equals(bodyCanonicalUrls[0].Url))
                    {
                        robotsAnalyzerResults.CanonicalRenderStatus = RenderedStatus.Modified;
                    }
                }

                // CanonicalLinkCount is set only when rendered link canonicals exist, so a true
                // flag guarantees that bodyCanonicalUrls[0] below exists.
                robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFound =
                    robotsAnalyzerResults.CanonicalHttpHeaderCount > 0 && robotsAnalyzerResults.CanonicalLinkCount > 0;

                // Compares the first header canonical with the first rendered link canonical by
                // their URL strings.
                if ( robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFound == true && httpCanonicalUrl != null )
                {
                    var bodyCanonicalUrl = bodyCanonicalUrls[0];
                    robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFoundDiffers =
                        httpCanonicalUrl.Url != bodyCanonicalUrl.Url;
                }

                // next
                var renderedNextCanonicals = LinkNextCanonicalUrls(renderedDom, uri);
                // Pagination links are appended only after every canonical check has read
                // CanonicalUrls[0], CanonicalUrls[1] and the counts, so they never take part in
                // those checks.
                robotsAnalyzerResults.CanonicalUrls.AddRange(renderedNextCanonicals);

                var httpNextCanonicals = HttpNextCanonicalUrls(httpWebResponseWrapper, uri);
                robotsAnalyzerResults.CanonicalUrls.AddRange(httpNextCanonicals);

                // Sums link and header entries; binding uses this count to set
                // ContainPaginationsCanonical.
                robotsAnalyzerResults.NextCanonicalCount = renderedNextCanonicals.Count + httpNextCanonicals.Count;

                // prev
                var renderedPrevCanonicals = LinkPrevCanonicalUrls(renderedDom, uri);
                // Prev entries follow the next entries in CanonicalUrls, and PrevCanonicalCount
                // likewise sums link and header entries.
                robotsAnalyzerResults.CanonicalUrls.AddRange(renderedPrevCanonicals);

                var httpPrevCanonicals = HttPrevCanonicalUrls(httpWebResponseWrapper, uri);
                robotsAnalyzerResults.CanonicalUrls.AddRange(httpPrevCanonicals);

                robotsAnalyzerResults.PrevCanonicalCount = httpPrevCanonicals.Count + renderedPrevCanonicals.Count;

                // alternative annotations
                var alternativeAnnotations = LinkAlternativeUrls(renderedDom, uri);
                // Alternates are head links with rel alternate and no hreflang; binding copies
                // only their count.
                robotsAnalyzerResults.AlternativeAnnotations.AddRange(alternativeAnnotations);
                robotsAnalyzerResults.AlternativeAnnotationCount = alternativeAnnotations.Count;

                // AMP
                if ( configuration.CrawlAmpUrls )
                {
                    // IsAmp is read from the rendered DOM. The self-pointing check below compares
                    // the page URL with the first canonical by exact ordinal string match.
                    robotsAnalyzerResults.IsAmp = renderedDom.IsAmp();

                    if ( robotsAnalyzerResults.IsAmp == true )
                    {
                        if ( firstCanonicalUrl.IsNotNullOrEmpty() )
                        {
                            if ( firstCanonicalUrl.IsNotNullOrEmpty() )
                            {
                                robotsAnalyzerResults.AmpUrlPointsToSelf =
                                    string.Compare(
                                        fullUrl,
                                        firstCanonicalUrl,
                                        StringComparison.Ordinal
                                    ) == 0;
                            }

                            // An AMP page that has a usable canonical.
                            robotsAnalyzerResults.AmpMissingCanonical = false;
                        }
                        else
                        {
                            // An AMP page with no usable canonical, including one whose canonical
                            // was malformed.
                            robotsAnalyzerResults.AmpMissingCanonical = true;
                        }
                    }

                    // The rendered DOM is checked first. The raw DOM only supplies the URL as a
                    // fallback when the rendered DOM has no amphtml link with an href.
                    var ampLink = renderedDom.Select("link[rel='amphtml']");

                    if ( ampLink.Length > 0 && ampLink.HasAttr("href") )
                    {
                        robotsAnalyzerResults.HasAmpUrl = true;
                        var responseAmpLink = responseDom.Select("link[rel='amphtml']");
                        // True when the raw DOM lacks an amphtml link with href, meaning rendering
                        // added it.
                        robotsAnalyzerResults.AmpUrlOnlyFoundInRenderedDom = !(responseAmpLink.Length > 0 && responseAmpLink.HasAttr("href"));

                        // The href is resolved against the page URL. If that fails, AmpUrl stays
                        // unset even though HasAmpUrl is already true.
                        if ( Uri.TryCreate(uri, ampLink.Attr("href"), out var ampUri) )
                        {
                            var ampUrl = ampUri.ToFullUrl();

                            robotsAnalyzerResults.AmpUrl = ampUrl;
                        }
                    }
                    else
                    {
                        ampLink = responseDom.Select("link[rel='amphtml']");

                        if ( ampLink.Length > 0 && ampLink.HasAttr("href") )
                        {
                            robotsAnalyzerResults.HasAmpUrl = true;
                            robotsAnalyzerResults.AmpUrlOnlyFoundInRenderedDom = false;

                            if ( Uri.TryCreate(uri, ampLink.Attr("href"), out var ampUri) )
                            {
                                var ampUrl = ampUri.ToFullUrl();

                                robotsAnalyzerResults.AmpUrl = ampUrl;
                            }
                        }
                    }

                    // When the whole site is declared AMP, an AMP page without any amphtml link is
                    // its own AMP URL.
                    if ( configuration.EntireSiteIsAmp && robotsAnalyzerResults.AmpUrl.IsNullOrEmpty() )
                    {
                        if ( robotsAnalyzerResults.IsAmp == true )
                        {
                            robotsAnalyzerResults.AmpUrl = uri.ToFullUrl();
                            robotsAnalyzerResults.HasAmpUrl = true;
                        }
                    }
                }

                // international
                if ( configuration.InternationalAnalysis )
                {
                    var hreflangAnnotations = new List<HreflangAnnotation>();

                    // Header hreflangs come first, followed by head link hreflangs from the
                    // rendered DOM.
                    var httpHreflangs = HttpHreflangs(httpWebResponseWrapper, uri);
                    hreflangAnnotations.AddRange(httpHreflangs);

                    var hreflangs = LinkHreflangs(renderedDom, uri);
                    hreflangAnnotations.AddRange(hreflangs);

                    if ( hreflangAnnotations.Count > 0 )
                    {
                        // x-default entries set IsDefaultHreflang and are then dropped from every
                        // count below.
                        robotsAnalyzerResults.IsDefaultHreflang = hreflangAnnotations.Any(
                            h => h.UrlHreflang.ToUpper() == XDefault
                        );

                        var allHreflangAnnotations = hreflangAnnotations
                            .Where(h => !h.UrlHreflang.Equals(XDefault, StringComparison.InvariantCultureIgnoreCase))
                            .ToList();

                        // The first canonical must equal one of the non-default annotation URLs
                        // exactly.
                        robotsAnalyzerResults.CanonicalFoundInHreflangAnnotations =
                            !string.IsNullOrEmpty(firstCanonicalUrl) &&
                            allHreflangAnnotations.Any(h => h.Url == firstCanonicalUrl);

                        // Outgoing means pointing at a URL other than the page's own full URL.
                        // Invalid ones are those whose IsValid is not true, which includes null.
                        robotsAnalyzerResults.OutgoingHreflangCount = allHreflangAnnotations.Count(h => h.Url != fullUrl);

                        robotsAnalyzerResults.InvalidOutgoingHreflangCount = allHreflangAnnotations
                            .Count(h => h.IsValid != true && h.Url != fullUrl);

                        robotsAnalyzerResults.ValidOutgoingHreflangCount =
                            robotsAnalyzerResults.OutgoingHreflangCount -
                            robotsAnalyzerResults.InvalidOutgoingHreflangCount;

                        // Distinct codes are counted over all non-default annotations, including
                        // the self entry. For example, outgoing en, en and fr with no self entry
                        // give 2 distinct codes against an outgoing count of 3, so duplicates are
                        // reported.
                        var duplicateHreflangHashCount = allHreflangAnnotations.DistinctBy(h => h.UrlHreflang).Count();

                        robotsAnalyzerResults.ContainsDuplicateOutgoingHreflangAnnotations =
                            duplicateHreflangHashCount < robotsAnalyzerResults.OutgoingHreflangCount;

                        // Any annotation URL that does not begin with 'http' counts as relative.
                        robotsAnalyzerResults.ContainsRelativeHreflangUrls = allHreflangAnnotations
                            .Any(h => !h.Url.StartsWith("http"));

                        // Collects the annotations that point at the page itself.
                        var currentHreflang = allHreflangAnnotations
                            .Where(h => h.Url == fullUrl)
                            .ToList();

                        if ( currentHreflang.Count > 0 )
                        {
                            // When more than one annotation points at the page, language and
                            // region stay unset.
                            if ( currentHreflang.Count > 1 )
                            {
                                // muliple HREFLANG annotations for the same URL
                                robotsAnalyzerResults.Hreflang = "Multiple";
                            }
                            else
                            {
                                // Exactly one self entry: its code, validity and language and
                                // region details are recorded.
                                robotsAnalyzerResults.SelfReferenceHreflangIncluded = true;

                                var currentHreflangAnnotation = currentHreflang.First();

                                robotsAnalyzerResults.Hreflang = currentHreflangAnnotation.UrlHreflang;
                                robotsAnalyzerResults.ValidHreflang = currentHreflangAnnotation.IsValid == true;

                                var currentValue = robotsAnalyzerResults.Hreflang;

                                if ( !string.IsNullOrWhiteSpace(currentValue) &&
                                     currentValue.ToUpper() != XDefault )
                                {
                                    // For example, 'en-gb' splits into 'en' and 'gb'. The first
                                    // part is looked up as a language and the second as a country,
                                    // and each field is filled only when its lookup returns a
                                    // match.
                                    var currentCodes = currentValue.Split(
                                        new[] { '-' },
                                        StringSplitOptions.RemoveEmptyEntries
                                    );

                                    if ( currentCodes.Length > 0 )
                                    {
                                        var hreflangLanguage = LanguageLookup.Instance.Get(currentCodes[0]);

                                        if ( hreflangLanguage != null )
                                        {
                                            robotsAnalyzerResults.HreflangLanguage = hreflangLanguage.Name;
                                            robotsAnalyzerResults.HreflangLanguageCode = hreflangLanguage.Code;
                                        }

                                        if ( currentCodes.Length > 1 )
                                        {
                                            var hreflangCountryCode = CountryLookup.Instance.Get(currentCodes[1]);

                                            if ( hreflangCountryCode != null )
                                            {
                                                robotsAnalyzerResults.HreflangRegion = hreflangCountryCode.Name;
                                                robotsAnalyzerResults.HreflangCountryCode = hreflangCountryCode.Code;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if ( robotsAnalyzerResults.IsDefaultHreflang == true )
                        {
                            robotsAnalyzerResults.Hreflang = "x-default";
                        }
                    }

                    robotsAnalyzerResults.HreflangsAnnotations.AddRange(hreflangAnnotations);

                    // Every rendered element with an hreflang attribute is counted, anywhere in
                    // the DOM and whatever its rel. If there are more of them than collected
                    // annotations (which also include header entries), unsupported tags are
                    // flagged. For example, three hreflang elements, two of them head alternate
                    // links, and no header entries give 3 > 2.
                    if ( renderedDom.Select("[hreflang]").ToList().Count > robotsAnalyzerResults.HreflangsAnnotations.Count )
                    {
                        robotsAnalyzerResults.ContainsUnsupportedHreflangTags = true;
                    }

                    if (configuration.CrawlerType == CrawlerType.Web)
                    {
                        // Only link hreflangs are compared. Rendering that adds them gives
                        // Created, and a count change gives Modified. With equal counts, Modified
                        // is set if any rendered code-and-URL pair is missing from the response.
                        // Hreflangs that rendering removes leave the status unset.
                        var responseHreflangs = LinkHreflangs(responseDom, uri);

                        if (responseHreflangs.Count == 0 && hreflangs.Count > 0)
                        {
                            robotsAnalyzerResults.HreflangRenderStatus = RenderedStatus.Created;
                        }
                        else if (responseHreflangs.Count > 0 && hreflangs.Count > 0 &&
                                 responseHreflangs.Count != hreflangs.Count)
                        {
                            robotsAnalyzerResults.HreflangRenderStatus = RenderedStatus.Modified;
                        }
                        else if (responseHreflangs.Count > 0 && hreflangs.Count > 0 &&
                                 responseHreflangs.Count == hreflangs.Count)
                        {
                            foreach (var renderedHreflang in hreflangs)
                            {
                                if (!responseHreflangs.Any(h =>
                                    h.UrlHreflang == renderedHreflang.UrlHreflang &&
                                    h.Url == renderedHreflang.Url))
                                {
                                    robotsAnalyzerResults.HreflangRenderStatus = RenderedStatus.Modified;
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch
            {
                // Any exception ends the analysis early; fields filled before it are still used
                // for status and binding below.
                robotsAnalyzerResults.PassesPageRank = false;
            }

            // Repeats, for the full path, the three steps the early return performs.
            robotsAnalyzerResults.IndexableStatus = GetIndexableStatus(httpWebResponseWrapper, robotsAnalyzerResults);

            SetIfPassesPageRank(robotsAnalyzerResults);
            BindRobotsAnalyzerResults(configuration, urlResource, robotsAnalyzerResults, externalHreflang);

            // Binding copies only scalar values and none of these three lists, so emptying the
            // lists afterwards leaves urlResource as bound.
            robotsAnalyzerResults.AlternativeAnnotations.Clear();
            robotsAnalyzerResults.HreflangsAnnotations.Clear();
            robotsAnalyzerResults.CanonicalUrls.Clear();
            robotsAnalyzerResults = null;
        }

        /// <summary>
        /// Copies the results onto urlResource. Order matters here. IndexableStatus is set before
        /// CanonicalIndexableStatus copies it. Fields after the content-type check are written only
        /// for HTML and AMP pages. Nullable values are copied as they are, so a null survives onto
        /// urlResource.
        /// </summary>
        public void BindRobotsAnalyzerResults(IWebsiteAuditorConfiguration configuration, UrlResource urlResource, RobotsAnalyzerResults robotsAnalyzerResults, bool externalHreflang)
        {
            if ( robotsAnalyzerResults == null )
            {
                return;
            }

            urlResource.PassesPageRank = robotsAnalyzerResults.PassesPageRank;

            if ( !configuration.IgnoreNoindex )
            {
                // Noindex from both sources gives HTTPMeta. When neither source is true, the
                // existing Noindex value on urlResource is left unchanged.
                if ( robotsAnalyzerResults.MetaNoindex == true && robotsAnalyzerResults.HttpNoindex == true )
                {
                    urlResource.Noindex = DirectiveLocation.HTTPMeta;
                }
                else if ( robotsAnalyzerResults.HttpNoindex == true )
                {
                    urlResource.Noindex = DirectiveLocation.HTTP;
                }
                else if ( robotsAnalyzerResults.MetaNoindex == true )
                {
                    urlResource.Noindex = DirectiveLocation.Meta;
                }
            }

            if ( !externalHreflang )
            {
                // A redirect recorded on the resource overrides the computed status, and Indexable
                // is then not written.
                if ( urlResource.RedirectType != RedirectType.None )
                {
                    urlResource.IndexableStatus = IndexableStatus.Redirects;
                }
                else
                {
                    urlResource.IndexableStatus = robotsAnalyzerResults.IndexableStatus;
                    urlResource.Indexable = robotsAnalyzerResults.IsIndexable;
                }
            }

            urlResource.NofollowFoundInMetaAndHttpHeaderDiffers = robotsAnalyzerResults.NofollowFoundInMetaAndHttpHeaderDiffers;
            urlResource.NofollowFoundInMetaAndHttpHeader = robotsAnalyzerResults.NofollowFoundInMetaAndHttpheader;
            urlResource.NofollowFoundMoreThanOnce = robotsAnalyzerResults.NofollowFoundMoreThanOnce;
            urlResource.NoindexFoundInMetaAndHttpHeader = robotsAnalyzerResults.NoindexFoundInMetaAndHttpheader;
            urlResource.NoindexFoundInMetaAndHttpHeaderDiffers = robotsAnalyzerResults.NoindexFoundInMetaAndHttpheaderDiffers;
            urlResource.NoindexFoundMoreThanOnce = robotsAnalyzerResults.NoindexFoundMoreThanOnce;
            urlResource.RobotsMetaInBody = robotsAnalyzerResults.RobotsMetaInBody;

            urlResource.DisallowedByTxtFileDirective = robotsAnalyzerResults.DisallowedByTxtFileDirective;
            urlResource.CanonicalUrl = robotsAnalyzerResults.CanonicalUrl;

            // The canonical hash is taken only when a canonical URL was bound.
            if ( urlResource.CanonicalUrl.IsNotNullOrEmpty() )
            {
                urlResource.CanonicalUrlHash = urlResource.CanonicalUrl.GetInt64HashCode();
            }

            // The first matching case wins, in this order: Missing, MalformedURL, ToHTTP, ToHTTPS,
            // ToExternalURL, ToInternalURL, ToSelf. Only an explicit false gives Missing; with
            // CanonicalFound null and no other flag true, the status falls through to ToSelf. For
            // example, an internal canonical on another path with the same scheme gives
            // ToInternalURL.
            if ( robotsAnalyzerResults.CanonicalFound == false )
            {
                urlResource.CanonicalStatus = CanonicalStatus.Missing;
            }
            else if ( robotsAnalyzerResults.CanonicalIsMalformedOrEmpty == true )
            {
                urlResource.CanonicalStatus = CanonicalStatus.MalformedURL;
            }
            else if ( robotsAnalyzerResults.CanonicalPointsToHttp == true )
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToHTTP;
            }
            else if ( robotsAnalyzerResults.CanonicalPointsToHttps == true )
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToHTTPS;
            }
            else if ( robotsAnalyzerResults.CanonicalPointsToExternalUrl == true )
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToExternalURL;
            }
            else if ( robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true )
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToInternalURL;
            }
            else
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToSelf;
            }

            // Hashes the same canonical string already copied to urlResource.CanonicalUrl.
            if ( urlResource.CanonicalStatus == CanonicalStatus.ToInternalURL &&
                 !string.IsNullOrEmpty(robotsAnalyzerResults.CanonicalUrl) )
            {
                urlResource.CanonicalUrlHash = robotsAnalyzerResults.CanonicalUrl.GetInt64HashCode();
            }

            // A self canonical shares the page's own indexable status, which was set just above.
            if ( urlResource.CanonicalStatus.HasValue && urlResource.CanonicalStatus == CanonicalStatus.ToSelf )
            {
                urlResource.CanonicalIndexableStatus = urlResource.IndexableStatus;
            }

            urlResource.CanonicalCount = robotsAnalyzerResults.CanonicalCount;
            urlResource.CanonicalLinkCount = robotsAnalyzerResults.CanonicalLinkCount;
            urlResource.CanonicalHttpHeaderCount = robotsAnalyzerResults.CanonicalHttpHeaderCount;
            urlResource.CanonicalIsRelativeUrl = robotsAnalyzerResults.CanonicalIsRelativeUrl;
            urlResource.CanonicalPointsToHomepage = robotsAnalyzerResults.CanonicalPointsToHomepage;
            urlResource.CanonicalOutsideOfHead = robotsAnalyzerResults.CanonicalOutsideOfHead;
            urlResource.CanonicalFoundMoreThanOnce = robotsAnalyzerResults.CanonicalFoundMoreThanOnce;
            urlResource.CanonicalFoundMoreThanOnceAndDiffers = robotsAnalyzerResults.CanonicalFoundMoreThanOnceAndDiffers;
            urlResource.CanonicalLinkAndHttpHeaderFound = robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFound;
            urlResource.CanonicalLinkAndHttpHeaderFoundDiffers = robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFoundDiffers;

            // These two flags are only ever set to true here and are never cleared.
            if ( robotsAnalyzerResults.CanonicalOnlyFoundInRenderedDom == true )
            {
                urlResource.CanonicalOnlyFoundInRenderedDom = true;
            }

            if ( robotsAnalyzerResults.ResponseAndRenderedCanonicalDiffer == true )
            {
                urlResource.ResponseAndRenderedCanonicalDiffer = true;
                urlResource.ResponseCanonicalUrl = robotsAnalyzerResults.ResponseCanonicalUrl;
            }

            // Render comparisons are bound only for the Web crawler type, and the hreflang status
            // also needs international analysis.
            if (configuration.CrawlerType == CrawlerType.Web)
            {
                if (configuration.InternationalAnalysis)
                {
                    urlResource.HreflangRenderStatus = robotsAnalyzerResults.HreflangRenderStatus;
                }

                urlResource.MetaRobotsRenderStatus = robotsAnalyzerResults.MetaRenderStatus;
                urlResource.MetaRobotsRendered = robotsAnalyzerResults.MetaRobotsRendered;
                urlResource.MetaRobotsResponse = robotsAnalyzerResults.MetaRobotsResponse;
                urlResource.CanonicalRenderStatus = robotsAnalyzerResults.CanonicalRenderStatus;
            }

            // no relevant content type because these methods depend on rendered and response doms
            if ( urlResource.ContentType != ContentType.HTML &&
                 urlResource.ContentType != ContentType.AMP )
            {
                return;
            }

            // Any next or prev link or header value marks pagination. Only a previous page makes
            // the URL part of a series, so a first page that has only next does not count.
            urlResource.ContainPaginationsCanonical = robotsAnalyzerResults.PrevCanonicalCount > 0 ||
                                                      robotsAnalyzerResults.NextCanonicalCount > 0 ||
                                                      !string.IsNullOrEmpty(robotsAnalyzerResults.HttpNextCanonicalUrl) ||
                                                      !string.IsNullOrEmpty(robotsAnalyzerResults.HttpPrevCanonicalUrl);

            if ( urlResource.ContainPaginationsCanonical == true )
            {
                if ( robotsAnalyzerResults.PrevCanonicalCount > 0 ||
                     !string.IsNullOrEmpty(robotsAnalyzerResults.HttpPrevCanonicalUrl) )
                {
                    urlResource.IsPartOfPaginationSeries = true;
                }
            }

            // External hreflang targets and configurations that skip alternate URLs keep their
            // existing alternate count.
            if ( !externalHreflang && !configuration.DontCrawlAlternateUrls )
            {
                urlResource.AlternateAnnotationCount = robotsAnalyzerResults.AlternativeAnnotationCount;
            }
        }

        /// <summary>
        /// PageRank passes unless robots.txt disallows the page, the page is nofollow, or its
        /// canonical points elsewhere; null flags count as false. The flag is always written, so
        /// any earlier value is replaced.
        /// </summary>
        private void SetIfPassesPageRank(RobotsAnalyzerResults robotsAnalyzerResults)
        {
            if ( robotsAnalyzerResults.DisallowedByTxtFile == true ||
                 robotsAnalyzerResults.Nofollow == true ||
                 robotsAnalyzerResults.CanonicalPointsToExternalUrl == true ||
                 robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true )
            {
                robotsAnalyzerResults.PassesPageRank = false;

                return;
            }

            robotsAnalyzerResults.PassesPageRank = true;
        }

        /// <summary>
        /// The checks run in priority order. No response gives Error, and a robots.txt disallow
        /// beats any status code. A 200 response is then split by canonical and robots flags, while
        /// other codes map to Redirects, NotFound or Error. For example, a 200 page whose canonical
        /// points to another URL and that has noindex gives CanonicalizedNoindex; a 301 gives
        /// Redirects even when noindex was found.
        /// </summary>
        internal IndexableStatus GetIndexableStatus(IHttpWebResponseWrapper httpWebResponseWrapper, RobotsAnalyzerResults robotsAnalyzerResults)
        {
            if (httpWebResponseWrapper == null)
            {
                return IndexableStatus.Error;
            }

            var rtn = IndexableStatus.Indexable;

            if (robotsAnalyzerResults.DisallowedByTxtFile == true)
            {
                return IndexableStatus.Disallowed;
            }

            if ( httpWebResponseWrapper.StatusCode == HttpStatusCode.OK )
            {
                // Canonicals that point away from the page, including scheme changes, take
                // precedence over plain noindex or nofollow.
                if (
                    robotsAnalyzerResults.CanonicalPointsToExternalUrl == true ||
                    robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true ||
                    robotsAnalyzerResults.CanonicalPointsToHttp == true ||
                    robotsAnalyzerResults.CanonicalPointsToHttps == true
                )
                {
                    if ( robotsAnalyzerResults.Noindex == true && robotsAnalyzerResults.Nofollow == true )
                    {
                        rtn = IndexableStatus.CanonicalizedNoindexNofollow;
                    }
                    else if ( robotsAnalyzerResults.Noindex == true )
                    {
                        rtn = IndexableStatus.CanonicalizedNoindex;
                    }
                    else if ( robotsAnalyzerResults.Nofollow == true )
                    {
                        rtn = IndexableStatus.CanonicalizedNofollow;
                    }
                    else
                    {
                        rtn = IndexableStatus.Canonicalized;
                    }

                    return rtn;
                }

                if ( robotsAnalyzerResults.Noindex == true && robotsAnalyzerResults.Nofollow == true )
                {
                    rtn = IndexableStatus.NoindexNofollow;
                }
                else if ( robotsAnalyzerResults.Noindex == true )
                {
                    rtn = IndexableStatus.Noindex;
                }
                else if ( robotsAnalyzerResults.Nofollow == true )
                {
                    rtn = IndexableStatus.Nofollow;
                }
                else
                {
                    rtn = IndexableStatus.Indexable;
                }
            }
            else
            {
                // Only the listed redirect codes and 404 and 410 get their own status; every other
                // non-200 code, such as 304 or 500, gives Error.
                switch ( httpWebResponseWrapper.StatusCode )
                {
                    case HttpStatusCode.MultipleChoices: // 300
                    case HttpStatusCode.MovedPermanently: // 301
                    case HttpStatusCode.Found: // 302
                    case HttpStatusCode.SeeOther: // 303
                    case HttpStatusCode.TemporaryRedirect: // 307
                    case HttpStatusCode.PermanentRedirect: // 308
                        rtn = IndexableStatus.Redirects;
                        break;
                    case HttpStatusCode.NotFound: // 404
                    case HttpStatusCode.Gone: // 410
                        rtn = IndexableStatus.NotFound;
                        break;
                    default:
                        rtn = IndexableStatus.Error;
                        break;
                }
            }

            return rtn;
        }

        /// <summary>
        /// Checks 'noindex' first and falls back to 'none'. Null means no X-Robots-Tag header
        /// applied to the bot; false means one applied but carried neither directive.
        /// </summary>
        public static bool? HasHttpNoindex(IHttpWebResponseWrapper httpWebResponseWrapper, string botName)
        {
            var hasNoIndex = HasXRobotsTags(httpWebResponseWrapper, "noindex", botName);
            if ( hasNoIndex == true )
            {
                return hasNoIndex;
            }

            return HasXRobotsTags(httpWebResponseWrapper, "none", botName);
        }

        /// <summary>
        /// Mirrors HasHttpNoindex for 'nofollow', with 'none' as the fallback directive.
        /// </summary>
        public static bool? HasHttpNofollow(IHttpWebResponseWrapper httpWebResponseWrapper, string botName)
        {
            var hasNoFollow = HasXRobotsTags(httpWebResponseWrapper, "nofollow", botName);
            if ( hasNoFollow == true )
            {
                return hasNoFollow;
            }

            return HasXRobotsTags(httpWebResponseWrapper, "none", botName);
        }

        /// <summary>
        /// Scans headers for X-Robots-Tag in any case and decides on the first one that applies. A
        /// value with no colon applies to every bot, and so does any value when botName is empty. A
        /// value with a colon applies only if it contains the bot name. For example, 'googlebot:
        /// noindex' gives true for bot 'googlebot' and null for '*', because '*' does not occur in
        /// it.
        /// </summary>
        private static bool? HasXRobotsTags(IHttpWebResponseWrapper httpWebResponseWrapper, string directive, string botName)
        {
            if (httpWebResponseWrapper?.Headers == null)
            {
                return null;
            }

            for (var index = 0; index < httpWebResponseWrapper.Headers.AllKeys.Length; index++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[index];

                if ( key.ToUpper() != "X-ROBOTS-TAG" )
                {
                    continue;
                }

                var value = httpWebResponseWrapper.Headers[key];

                if ( value.IndexOf(":", StringComparison.InvariantCultureIgnoreCase) <= -1 ||
                     string.IsNullOrEmpty(botName) ||
                     value.IndexOf(botName, StringComparison.InvariantCultureIgnoreCase) != -1 )
                {
                    // The match is a case-insensitive substring test. The first applicable header
                    // returns even when it lacks the directive, so later X-Robots-Tag headers are
                    // not consulted.
                    if ( value.IndexOf(directive, StringComparison.InvariantCultureIgnoreCase) > -1 )
                    {
                        return true;
                    }

                    return false;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads head link elements whose rel is exactly 'alternate' in any case and that carry an
        /// hreflang attribute. The code is trimmed and lower-cased before validation and hashing,
        /// and links whose resolved full URL is empty are dropped.
        /// </summary>
        private List<HreflangAnnotation> LinkHreflangs(CQ document, Uri baseUri)
        {
            var rtn = new List<HreflangAnnotation>();

            var links = document.Select("head link");

            for ( var i = 0; i < links.Length; i++ )
            {
                var element = links[i];
                var rel = element.Attributes["rel"];

                if ( string.IsNullOrEmpty(rel) )
                {
                    continue;
                }

                if ( rel.ToUpper() != "ALTERNATE" )
                {
                    continue;
                }

                if ( element.HasAttribute("hreflang") )
                {
                    var hreflang = element.Attributes["hreflang"];
                    var href = element.Attributes["href"];

                    var fullUrl = GetUri(href, baseUri).ToFullUrl();

                    if ( !string.IsNullOrEmpty(fullUrl) )
                    {
                        var hreflangAnnotation = new HreflangAnnotation();
                        hreflangAnnotation.Url = fullUrl;
                        hreflangAnnotation.Type = HreflangType.OnPage;
                        hreflangAnnotation.UrlHreflang = hreflang.Trim().ToLower();
                        hreflangAnnotation.IsValid = IsHreflangValid(hreflangAnnotation);
                        hreflangAnnotation.UrlHash = hreflangAnnotation.Url.GetInt64HashCode();
                        
                        rtn.Add(hreflangAnnotation);
                    }
                }
            }

            return rtn;
        }

        private List<HreflangAnnotation> HttpHreflangs(IHttpWebResponseWrapper httpWebResponseWrapper, Uri baseUri)
        {
            var rtn = new List<HreflangAnnotation>();

            for (var index = 0; index < httpWebResponseWrapper.Headers.AllKeys.Length; index++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[index];

                if ( key.ToUpper() != "LINK" )
                {
                    continue;
                }

                var values = httpWebResponseWrapper.Headers[key].Split(
                    new[]
                    {
                        ',', '\n'
                    },
                    StringSplitOptions.RemoveEmptyEntries
                );

                foreach ( var value in values )
                {
                    if ( value.IndexOf("HREFLANG", StringComparison.OrdinalIgnoreCase) == -1 )
                    {
                        continue;
                    }

                    var loopValues = value.Split(
                        new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries
                    );

                    var hreflangAnnotation = new HreflangAnnotation();
                    hreflangAnnotation.Type = HreflangType.HTTPHeader;

                    for ( var loopIndex = 0; loopIndex < loopValues.Length; loopIndex++ )
                    {
                        var loopValue = loopValues[loopIndex];

                        // Parameters containing '=' that do not start with '<' are read as
                        // key/value pairs, and only hreflang is kept. Any other part is taken as
                        // the URL, with its angle brackets removed, and a later non-parameter part
                        // replaces it.
                        if ( loopValue.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) > -1 &&
                             !loopValue.Trim().StartsWith("<") )
                        {
                            var loopKeyValues = loopValue.Split(
                                new[] { '=' },
                                StringSplitOptions.RemoveEmptyEntries
                            );

                            if ( loopKeyValues.Length > 1 )
                            {
                                if ( loopKeyValues[0]?.Trim().ToUpperInvariant() == "HREFLANG" &&
                                     loopKeyValues[1].IsNotNullOrEmpty() )
                                {
                                    // Quotes are stripped and the code lower-cased, matching the
                                    // form LinkHreflangs produces, so codes from both sources
                                    // compare equal in the duplicate count.
                                    hreflangAnnotation.UrlHreflang = loopKeyValues[1]
                                        .Replace("\"", string.Empty)
                                        .Replace("'", string.Empty)
                                        .Trim()
                                        .ToLower();
                                }
                            }
                        }
                        else
                        {
                            var url = loopValue.Trim().TrimStart('<').TrimEnd('>');
                            hreflangAnnotation.Url = GetUri(url, baseUri).ToFullUrl();
                        }
                    }

                    hreflangAnnotation.IsValid = IsHreflangValid(hreflangAnnotation);
                    hreflangAnnotation.UrlHash = hreflangAnnotation.Url.GetInt64HashCode();

                    rtn.Add(hreflangAnnotation);
                }
            }

            return rtn;
        }

        /// <summary>
        /// Collects hrefs of head link elements that the predicate accepts, in document order, and
        /// wraps each with the resolver. Analyze passes HasRelCanonical and GetUri. Unlike the next
        /// and prev helpers, this method keeps null or empty hrefs.
        /// </summary>
        internal static List<CanonicalUrl> LinkCanonicalUrls(CQ document, Uri baseUri, Func<CsQuery.IDomObject, bool> hasRelCanonical, Func<string, Uri, Uri> getUri)
        {
            var rtn = new List<CanonicalUrl>();

            var canonicalUrls = document
                .Select("head link")
                .Where(hasRelCanonical)
                .Select(e => e.Attributes["href"])
                .ToList();

            foreach ( var canonicalUrl in canonicalUrls )
            {
                var mapped = new CanonicalUrl(canonicalUrl, baseUri, getUri);
                mapped.Type = CanonicalType.Link;

                rtn.Add(mapped);
            }

            return rtn;
        }

        internal static List<CanonicalUrl> HttpCanonicalUrls(IHttpWebResponseWrapper httpWebResponseWrapper, Uri baseUri, Func<string, Uri, Uri> getUri)
        {
            var rtn = new List<CanonicalUrl>();

            for (var keyIndex = 0; keyIndex < httpWebResponseWrapper.Headers.AllKeys.Length; keyIndex++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[keyIndex];

                if ( key.ToUpper() != "LINK" )
                {
                    continue;
                }

                var value = httpWebResponseWrapper.Headers[key];

                if ( value.IndexOf("canonical", StringComparison.OrdinalIgnoreCase) <= -1 )
                {
                    continue;
                }

                var values = value.Split(
                    new[]
                    {
                        ',', '\n'
                    },
                    StringSplitOptions.RemoveEmptyEntries
                );

                foreach ( var loopValue in values )
                {
                    if ( loopValue.IndexOf("canonical", StringComparison.OrdinalIgnoreCase) == -1 )
                    {
                        continue;
                    }

                    var arrayValue = loopValue.Split(
                        new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries
                    );

                    // If splitting on ';' yields nothing usable, the search for this header ends
                    // without a result.
                    if ( arrayValue.Length == 0 || arrayValue[0].IsNullOrEmpty() )
                    {
                        break;
                    }

                    var location = arrayValue[0].Trim().Trim('<', '>');
                    var mapped = new CanonicalUrl(location, baseUri, getUri);

                    mapped.Type = CanonicalType.HTTP;

                    rtn.Add(mapped);

                    break;
                }
            }

            return rtn;
        }

        /// <summary>
        /// Returns head link rel=next hrefs in document order, skipping empty hrefs.
        /// </summary>
        private List<CanonicalUrl> LinkNextCanonicalUrls(CQ document, Uri baseUri)
        {
            var rtn = new List<CanonicalUrl>();

            var canonicalUrls = document
                .Select("head link")
                .Where(HasRelNext)
                .Select(e => e.Attributes["href"])
                .ToList();

            foreach ( var canonicalUrl in canonicalUrls )
            {
                if ( canonicalUrl.IsNullOrEmpty() )
                {
                    continue;
                }

                var mapped = new CanonicalUrl(canonicalUrl, baseUri, GetUri);
                mapped.Type = CanonicalType.LinkNext;

                rtn.Add(mapped);
            }


            return rtn;
        }

        /// <summary>
        /// Parses like HttpCanonicalUrls but matches 'next', skips empty locations and takes at
        /// most one entry per Link header key.
        /// </summary>
        private List<CanonicalUrl> HttpNextCanonicalUrls(IHttpWebResponseWrapper httpWebResponseWrapper, Uri baseUri)
        {
            var rtn = new List<CanonicalUrl>();

            for (var keyIndex = 0; keyIndex < httpWebResponseWrapper.Headers.AllKeys.Length; keyIndex++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[keyIndex];

                if ( key.ToUpper() != "LINK" )
                {
                    continue;
                }

                var value = httpWebResponseWrapper.Headers[key];

                if ( value.IndexOf("next", StringComparison.OrdinalIgnoreCase) <= -1 )
                {
                    continue;
                }

                var values = value.Split(
                    new[]
                    {
                        ',', '\n'
                    },
                    StringSplitOptions.RemoveEmptyEntries
                );

                foreach ( var loopValue in values )
                {
                    if ( loopValue.IndexOf("next", StringComparison.OrdinalIgnoreCase) == -1 )
                    {
                        continue;
                    }

                    var arrayValue = loopValue.Split(
                        new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries
                    );

                    if ( arrayValue.Length == 0 || arrayValue[0].IsNullOrEmpty() )
                    {
                        break;
                    }

                    var location = arrayValue[0].Trim().Trim('<', '>');

                    if ( !location.IsNullOrEmpty() )
                    {
                        var mapped = new CanonicalUrl(location, baseUri, GetUri);

                        mapped.Type = CanonicalType.HTTPNext;

                        rtn.Add(mapped);
                    }

                    break;
                }
            }


            return rtn;
        }

        /// <summary>
        /// Returns head link hrefs whose rel is 'prev' or 'previous', skipping empty hrefs.
        /// </summary>
        private List<CanonicalUrl> LinkPrevCanonicalUrls(CQ document, Uri baseUri)
        {
            var rtn = new List<CanonicalUrl>();

            var canonicalUrls = document
                .Select("head link")
                .Where(HasRelPrevious)
                .Select(e => e.Attributes["href"])
                .ToList();

            foreach ( var canonicalUrl in canonicalUrls )
            {
                if ( canonicalUrl.IsNullOrEmpty() )
                {
                    continue;
                }

                var mapped = new CanonicalUrl(canonicalUrl, baseUri, GetUri);
                mapped.Type = CanonicalType.LinkPrev;

                rtn.Add(mapped);
            }


            return rtn;
        }

        /// <summary>
        /// Header variant for previous pages. A header is considered when it mentions 'prev'.
        /// Within it, only a part that contains 'prev' but not 'previous' is taken, at most one per
        /// Link header key.
        /// </summary>
        private List<CanonicalUrl> HttPrevCanonicalUrls(IHttpWebResponseWrapper httpWebResponseWrapper, Uri baseUri)
        {
            var rtn = new List<CanonicalUrl>();

            for (var keyIndex = 0; keyIndex < httpWebResponseWrapper.Headers.AllKeys.Length; keyIndex++)
            {
                var key = httpWebResponseWrapper.Headers.AllKeys[keyIndex];

                if ( key.ToUpper() != "LINK" )
                {
                    continue;
                }

                var value = httpWebResponseWrapper.Headers[key];

                if ( value.IndexOf("prev", StringComparison.OrdinalIgnoreCase) <= -1 &&
                     value.IndexOf("previous", StringComparison.OrdinalIgnoreCase) <= -1 )
                {
                    continue;
                }

                var values = value.Split(
                    new[]
                    {
                        ',', '\n'
                    },
                    StringSplitOptions.RemoveEmptyEntries
                );

                foreach ( var loopValue in values )
                {
                    if ( loopValue.IndexOf("prev", StringComparison.OrdinalIgnoreCase) == -1 ||
                         loopValue.IndexOf("previous", StringComparison.OrdinalIgnoreCase) > -1 )
                    {
                        continue;
                    }

                    var arrayValue = loopValue.Split(
                        new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries
                    );

                    if ( arrayValue.Length == 0 || arrayValue[0].IsNullOrEmpty() )
                    {
                        break;
                    }

                    var location = arrayValue[0].Trim().Trim('<', '>');

                    if ( !location.IsNullOrEmpty() )
                    {
                        var mapped = new CanonicalUrl(location, baseUri, GetUri);

                        mapped.Type = CanonicalType.HTTPPrev;

                        rtn.Add(mapped);
                    }

                    break;
                }
            }


            return rtn;
        }

        /// <summary>
        /// Takes every head link with rel alternate and no hreflang. UrlHash falls back to 0 when
        /// Url is null.
        /// </summary>
        private List<AlternativeAnnotation> LinkAlternativeUrls(CQ document, Uri baseUri)
        {
            var rtn = new List<AlternativeAnnotation>();

            var links = document
                .Select("head link")
                .Where(HasRelAlternative);

            foreach ( var link in links )
            {
                var alternateAnnotation = new AlternativeAnnotation();
                alternateAnnotation.Media = link.Attributes["media"];
                alternateAnnotation.Url = GetUri(link.Attributes["href"], baseUri).ToFullUrl();
                alternateAnnotation.UrlHash = alternateAnnotation.Url?.GetInt64HashCode() ?? 0;

                rtn.Add(alternateAnnotation);
            }

            return rtn;
        }

        /// <summary>
        /// Validity comes entirely from HreflangValidator applied to the code string.
        /// </summary>
        private bool IsHreflangValid(HreflangAnnotation hreflangAnnotation)
        {
            var hreflangValidator = HreflangValidator.Validate(hreflangAnnotation.UrlHreflang);

            return hreflangValidator.Valid;
        }

        /// <summary>
        /// The whole rel value must equal 'canonical', ignoring case, so a multi-token value such
        /// as 'canonical nofollow' is not matched.
        /// </summary>
        internal static bool HasRelCanonical(CsQuery.IDomObject e)
        {
            return e.HasAttribute("rel") &&
                   !string.IsNullOrWhiteSpace(e.Attributes["rel"]) &&
                   string.Equals(e.Attributes["rel"], "canonical", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The whole rel value must be 'prev' or 'previous', ignoring case.
        /// </summary>
        protected virtual bool HasRelPrevious(CsQuery.IDomObject e)
        {
            return e.HasAttribute("rel") &&
                   !string.IsNullOrWhiteSpace(e.Attributes["rel"]) &&
                   (string.Equals(e.Attributes["rel"], "prev", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Attributes["rel"], "previous", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The whole rel value must be 'next', ignoring case.
        /// </summary>
        protected virtual bool HasRelNext(CsQuery.IDomObject e)
        {
            return e.HasAttribute("rel") &&
                   !string.IsNullOrWhiteSpace(e.Attributes["rel"]) &&
                   string.Equals(e.Attributes["rel"], "next", StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Links with hreflang are excluded here and handled by LinkHreflangs instead.
        /// </summary>
        protected virtual bool HasRelAlternative(CsQuery.IDomObject e)
        {
            return e.HasAttribute("rel") &&
                   !string.IsNullOrWhiteSpace(e.Attributes["rel"]) &&
                   !e.HasAttribute("hreflang") &&
                   string.Equals(e.Attributes["rel"], "alternate", StringComparison.OrdinalIgnoreCase);
        }
        
        protected virtual Uri GetUri(string rawlUrl, Uri baseUri)
        {
            var uri = UriUtilities.Create(rawlUrl, baseUri);

            if (_configuration.IsStagingSite && _configuration.RewriteStagingCanonicalUrls)
            {
                uri = UriUtilities.Create(baseUri.Scheme + "://" + baseUri.Authority + uri.PathAndQuery);
            }

            return uri;
        }

        /// <summary>
        /// Walks up ParentNode recursively. It returns true at the first node named IFRAME and
        /// false once a node has an empty NodeName.
        /// </summary>
        private bool IsParentIframe(CsQuery.IDomObject element)
        {
            if (element.NodeName.IsNullOrEmpty())
            {
                return false;
            }

            if (element.NodeName == "IFRAME")
            {
                return true;
            }

            return IsParentIframe(element.ParentNode);
        }
    }
}
