/*
 * Tallies one internal URL's crawl data into a shared HintStatistics object and into two counters
 * held as fields of the partial class. Each call reads the URL's AMP flag, protocol, crawl status,
 * content type, compression, indexable status and canonical data, and adds one to each counter
 * whose category the URL falls into. A single URL can raise many counters, and some statuses are
 * counted by more than one block. Nullable flags are tested with "== true", so null behaves like
 * false, and a null enum value skips its switch. Nothing is reset here, so totals build up across
 * calls on the same instance and HintStatistics object.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries
{
    #pragma warning disable 1591

    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region BuildInternalAndInternalResoucesUrls

        /// <summary>
        /// Returns nothing and only adds to counters. Every property is read straight from url, so
        /// url must not be null.
        /// </summary>
        private void BuildInternalAndInternalResoucesUrls(UrlResource url, HintStatistics hintStatistics)
        {
            // IsAmp is nullable, and "!= true" counts both false and null. A URL whose AMP state
            // is unknown is therefore counted as non-AMP.
            if (url.IsAmp != true)
            {
                _internalUrlsExcludingAmp++;
            }

            // This is an exact, case-sensitive string comparison. "HTTP", "https" or a null
            // protocol do not raise InternalHttpUrls.
            if (url.Protocol == "http")
            {
                hintStatistics.InternalHttpUrls++;
            }

            #region Content building
            // Only successfully crawled URLs with a known content type reach the switch. Types
            // that are not listed, such as Image, match no case and add nothing.
            if (url.CrawlStatus == CrawlStatus.Success && url.ContentType != null)
            {
                switch (url.ContentType.Value)
                {
                    case ContentType.HTML:
                    case ContentType.CSS:
                    case ContentType.Javascript:
                    case ContentType.Json:
                    case ContentType.Text:
                    case ContentType.SVG:
                    case ContentType.AMP:
                        hintStatistics.TextContentResourceUrls++;

                        // A missing compression value counts the same as Compression.None. For
                        // example, a successful CSS file with Compression null raises both
                        // TextContentResourceUrls and TextContentResourcesNotCompressed by one.
                        if (url.Compression == null || url.Compression == Compression.None)
                        {
                            hintStatistics.TextContentResourcesNotCompressed++;
                        }
                        break;
                }
            }
            #endregion

            #region Building IndexableStatuses

            // Unlike the content block above, this one does not depend on crawl status. A
            // Disallowed URL is counted here even if it was never fetched successfully.
            if (url.IndexableStatus != null)
            {
                switch (url.IndexableStatus.Value)
                {
                    case IndexableStatus.Disallowed:
                        hintStatistics.DisallowedUrls++;

                        // Only image, CSS and JavaScript get a type-specific counter. Disallowed
                        // URLs of any other or unknown type raise DisallowedUrls alone.
                        if (url.ContentType != null)
                        {
                            switch (url.ContentType.Value)
                            {
                                case ContentType.Image:
                                    hintStatistics.DisallowedImages++;
                                    break;
                                case ContentType.CSS:
                                    hintStatistics.DisallowedStyleSheets++;
                                    break;
                                case ContentType.Javascript:
                                    hintStatistics.DisallowedJavascriptFiles++;
                                    break;
                            }
                        }

                        break;
                    case IndexableStatus.NoindexNofollow:
                        hintStatistics.NoindexNofollowUrls++;
                        break;
                }
            }

            // This is a separate switch because NoindexNofollow must also be counted here. For
            // example, a NoindexNofollow URL raises NoindexNofollowUrls in the block above and
            // NofollowUrls here, one each.
            if (url.IndexableStatus != null)
            {
                switch (url.IndexableStatus.Value)
                {
                    case IndexableStatus.Nofollow:
                    case IndexableStatus.NoindexNofollow:
                    case IndexableStatus.CanonicalizedNoindexNofollow:
                    case IndexableStatus.CanonicalizedNofollow:
                        hintStatistics.NofollowUrls++;
                        break;
                }
            }

            // This counts every successful crawl, whatever its content type, including a null
            // content type.
            if (url.CrawlStatus == CrawlStatus.Success)
            {
                _internalSuccessfulHtmlAndResourceUrls++;
            }

            // The split relies on nullable comparison. A null IndexableStatus is not equal to
            // Indexable, so such a URL goes to UrlsWithMixedProtocolsNotIndexable. Each URL
            // counted here raises exactly one of the two sub-counters.
            if (url.UrlHasMixedProtocols == true && url.CrawlStatus == CrawlStatus.Success)
            {
                hintStatistics.UrlsWithMixedProtocols++;

                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.UrlsWithMixedProtocolsIndexable++;
                }
                else
                {
                    hintStatistics.UrlsWithMixedProtocolsNotIndexable++;
                }
            }
            #endregion

            #region Building IndexableStatuses: HTML Urls
            // Comparing a nullable ContentType with HTML is false when it is null, so URLs of
            // unknown type skip this region.
            if (url.ContentType == ContentType.HTML)
            {
                if (url.IndexableStatus != null)
                {
                    switch (url.IndexableStatus.Value)
                    {
                        case IndexableStatus.Indexable:
                            hintStatistics.IndexableHtmlUrls++;
                            break;
                        case IndexableStatus.Noindex:
                        case IndexableStatus.NoindexNofollow:
                        case IndexableStatus.CanonicalizedNoindex:
                        case IndexableStatus.CanonicalizedNoindexNofollow:
                            hintStatistics.NoindexHtmlUrls++;
                            break;
                    }
                }

                // This switch overlaps the one above. A Noindex HTML URL raises both
                // NoindexHtmlUrls and NonIndexableHtmlUrls. Indexable and plain Nofollow are not
                // listed, so a Nofollow HTML URL raises neither IndexableHtmlUrls nor
                // NonIndexableHtmlUrls.
                if (url.IndexableStatus != null)
                {
                    switch (url.IndexableStatus.Value)
                    {
                        case IndexableStatus.Disallowed:
                        case IndexableStatus.Noindex:
                        case IndexableStatus.NoindexNofollow:
                        case IndexableStatus.Canonicalized:
                        case IndexableStatus.CanonicalizedNoindex:
                        case IndexableStatus.CanonicalizedNofollow:
                        case IndexableStatus.CanonicalizedNoindexNofollow:
                        case IndexableStatus.Redirects:
                        case IndexableStatus.NotFound:
                        case IndexableStatus.Error:
                            hintStatistics.NonIndexableHtmlUrls++;
                            break;
                    }
                }
            }
            #endregion

            #region "HTML Onpage Signals"
            // Each flag is checked on its own, so one HTML URL can raise several of these
            // counters. A null or false flag adds nothing.
            if (url.ContentType == ContentType.HTML)
            {
                if (url.NofollowFoundMoreThanOnce == true)
                {
                    hintStatistics.NofollowFoundMoreThanOnce++;
                }

                if (url.NofollowFoundInMetaAndHttpHeader == true)
                {
                    hintStatistics.NofollowFoundInMetaAndHttpHeader++;
                }

                if (url.NofollowFoundInMetaAndHttpHeaderDiffers == true)
                {
                    hintStatistics.NofollowFoundInMetaAndHttpHeaderDiffers++;
                }

                if (url.RobotsMetaInBody == true)
                {
                    hintStatistics.RobotsMetaInBody++;
                }

                if (url.CanonicalIsRelativeUrl == true)
                {
                    hintStatistics.CanonicalIsRelativeUrl++;
                }

                if (url.CanonicalPointsToHomepage == true)
                {
                    hintStatistics.CanonicalPointsToHomepage++;
                }

                if (url.CanonicalOutsideOfHead == true)
                {
                    hintStatistics.CanonicalOutsideOfHead++;
                }

                if (url.CanonicalFoundMoreThanOnce == true)
                {
                    hintStatistics.CanonicalFoundMoreThanOnce++;
                }

                if (url.CanonicalFoundMoreThanOnceAndDiffers == true)
                {
                    hintStatistics.CanonicalFoundMoreThanOnceAndDiffers++;
                }

                if (url.CanonicalLinkAndHttpHeaderFound == true)
                {
                    hintStatistics.CanonicalLinkAndHttpHeaderFound++;
                }

                if (url.CanonicalLinkAndHttpHeaderFoundDiffers == true)
                {
                    hintStatistics.CanonicalLinkAndHttpHeaderFoundDiffers++;
                }

                if (url.CanonicalLoop == true)
                {
                    hintStatistics.CanonicalLoopUrls++;
                }

                if (url.CanonicalOnlyFoundInRenderedDom == true)
                {
                    hintStatistics.CanonicalOnlyFoundInRenderedDom++;
                }

                if (url.ResponseAndRenderedCanonicalDiffer == true)
                {
                    hintStatistics.ResponseAndRenderedCanonicalDiffer++;
                }
            }

            // A null CanonicalStatus is not equal to ToSelf, so it passes this test. Only URLs
            // whose canonical points to themselves are skipped. What is counted is the indexable
            // status of the canonical target, not of the URL itself.
            if (url.ContentType == ContentType.HTML && url.CanonicalStatus != CanonicalStatus.ToSelf)
            {
                if (url.CanonicalIndexableStatus != null)
                {
                    switch (url.CanonicalIndexableStatus.Value)
                    {
                        case IndexableStatus.Disallowed:
                            hintStatistics.CanonicalPointsToDisallowedUrls++;
                            break;
                        case IndexableStatus.Noindex:
                        case IndexableStatus.NoindexNofollow:
                            hintStatistics.CanonicalPointsToNoindexUrls++;
                            break;
                        // Combined statuses feed two target counters. For example, a target that
                        // is CanonicalizedNoindex raises CanonicalPointsToNoindexUrls and
                        // CanonicalPointsToCanonicalUrls by one each. Indexable or plain Nofollow
                        // targets match no case and add nothing.
                        case IndexableStatus.CanonicalizedNoindex:
                            hintStatistics.CanonicalPointsToNoindexUrls++;
                            hintStatistics.CanonicalPointsToCanonicalUrls++;
                            break;
                        case IndexableStatus.CanonicalizedNofollow:
                            hintStatistics.CanonicalPointsToCanonicalUrls++;
                            break;
                        case IndexableStatus.CanonicalizedNoindexNofollow:
                            hintStatistics.CanonicalPointsToNoindexUrls++;
                            hintStatistics.CanonicalPointsToCanonicalUrls++;
                            break;
                        case IndexableStatus.Canonicalized:
                            hintStatistics.CanonicalPointsToCanonicalUrls++;
                            break;
                        case IndexableStatus.Redirects:
                            hintStatistics.CanonicalPointsToRedirectUrls++;
                            break;
                        case IndexableStatus.NotFound:
                            hintStatistics.CanonicalPointsToNotFoundUrls++;
                            break;
                        case IndexableStatus.Error:
                            hintStatistics.CanonicalPointsToErrorUrls++;
                            break;
                    }
                }
            }

            // This count is independent of the HTML indexability switches above, which also count
            // the same URL in NoindexHtmlUrls and NonIndexableHtmlUrls.
            if (url.ContentType == ContentType.HTML && url.IndexableStatus == IndexableStatus.CanonicalizedNoindexNofollow)
            {
                hintStatistics.CanonicalizedNoindexNofollowUrls++;
            }

            // A URL has one CanonicalStatus value, so it raises at most one counter here. Missing
            // and ToSelf are matched on purpose with no action, so they add nothing. MalformedURL
            // is counted as CanonicalIsMalformedOrEmpty.
            if (url.ContentType == ContentType.HTML && url.CanonicalStatus != null)
            {
                switch (url.CanonicalStatus.Value)
                {
                    case CanonicalStatus.Missing:
                    case CanonicalStatus.ToSelf:
                        break;
                    case CanonicalStatus.ToInternalURL:
                        hintStatistics.CanonicalPointsToInternalUrl++;
                        break;
                    case CanonicalStatus.ToExternalURL:
                        hintStatistics.CanonicalPointsToExternalUrl++;
                        break;
                    case CanonicalStatus.MalformedURL:
                        hintStatistics.CanonicalIsMalformedOrEmpty++;
                        break;
                    case CanonicalStatus.ToHTTP:
                        hintStatistics.CanonicalPointsToHTTP++;
                        break;
                    case CanonicalStatus.ToHTTPS:
                        hintStatistics.CanonicalPointsToHTTPS++;
                        break;
                }
            }
            #endregion
        }
        #endregion
    }
}
