/*
 * Turns crawled URL records into the hint counters held on HintStatistics objects.
 * BuildInternational looks at one URL and adds to the hreflang and HTML language counters of the
 * HintStatistics it is handed. ResourceUrls reads resource rows from the UrlResource table in Id
 * windows and adds to the shared _statistics field, covering content types, caching, crawl
 * outcomes and size. Apart from the ResourceUrls total, which is assigned, both methods only
 * increment counters and never reset them, so calling either one again on the same object counts
 * the same URLs twice.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Sorts one URL into hreflang buckets in three stages. A URL typed ExternalHreflang always
        /// adds to the external count. Candidates then take the language checks, and either the
        /// per-annotation checks or the missing-annotation count. Internal non-indexable pages that
        /// carry hreflang take only the indexability counters at the end.
        /// </summary>
        private void BuildInternational(UrlResource url, HintStatistics hintStatistics)
        {
            // This count does not depend on indexability, so an external hreflang target with any
            // other status is still counted here.
            if (url.UrlType == UrlType.ExternalHreflang)
            {
                hintStatistics.ExternalHreflangUrls += 1;
            }

            // Only indexable internal pages, and external hreflang targets whose status is
            // ExternalHreflang, count as candidates. Other URLs add only the external count
            // above and, for internal pages with hreflang, the indexability counters below.
            if ((url.UrlType == UrlType.Internal && url.IndexableStatus == IndexableStatus.Indexable) ||
                (url.UrlType == UrlType.ExternalHreflang && url.IndexableStatus == IndexableStatus.ExternalHreflang))
            {
                hintStatistics.PossibleHreflangUrls += 1;

                // These flags are nullable, and comparing with true means a null flag counts the
                // same as false.
                if (url.IsLanguageMissing == true)
                {
                    hintStatistics.UrlsMissingHtmlLang += 1;
                }

                if (url.InvalidLanguage == true)
                {
                    hintStatistics.UrlsWithInvalidHtmlLang += 1;
                }

                if (url.HreflangFoundInPage == true)
                {
                    hintStatistics.UrlsWithHtmlHreflangAnnotations += 1;
                }

                if (url.IsDefaultHreflang == true)
                {
                    hintStatistics.UrlsXDefaultHreflangAnnotations += 1;
                }

                // Candidates with a non-empty Hreflang take every check in this block. Candidates
                // without one fall through to the else branch and add only to
                // UrlsMissingHreflangAnnotations.
                if (url.Hreflang.IsNotNullOrEmpty())
                {
                    if (url.CanonicalStatus == CanonicalStatus.Missing)
                    {
                        hintStatistics.HreflangUrlMissingCanonical += 1;
                    }

                    // A candidate with IsDefaultHreflang has already added to
                    // UrlsXDefaultHreflangAnnotations above. When it also has hreflang it adds
                    // here as well, so one URL can raise both counters.
                    if (url.IsDefaultHreflang == true)
                    {
                        hintStatistics.MixedXDefaultAndHreflang += 1;
                    }

                    if (url.HasDisallowedOutgoingHreflang == true)
                    {
                        hintStatistics.HasDisallowedOutgoingHreflang += 1;
                    }

                    if (url.HasCanonicalOutgoingHreflang == true)
                    {
                        hintStatistics.HasCanonicalOutgoingHreflang += 1;
                    }

                    if (url.HasNoindexedOutgoingHreflang == true)
                    {
                        hintStatistics.HasNoindexedOutgoingHreflang += 1;
                    }

                    // Comparing with false leaves a null flag uncounted. The outgoing count check
                    // means a page with no outgoing hreflang is never reported as missing its
                    // self-reference. For example, false with OutgoingHreflangCount 3 counts, and
                    // false with 0 does not.
                    if (url.SelfReferenceHreflangIncluded == false)
                    {
                        if (url.OutgoingHreflangCount > 0)
                        {
                            hintStatistics.MissingSelfReferenceHreflangAnnotations += 1;
                        }
                    }

                    // These counts are compared with > 0, so a null count is treated like zero and
                    // adds nothing.
                    if (url.OutgoingBrokenHreflangCount > 0)
                    {
                        hintStatistics.OutgoingBrokenHreflangUrls += 1;
                    }

                    if (url.OutgoingRedirectHreflangCount > 0)
                    {
                        hintStatistics.OutgoingRedirectHreflangUrls += 1;
                    }

                    if (url.ContainsRelativeHreflangUrls == true)
                    {
                        hintStatistics.UrlsWithRelativeHreflangUrls += 1;
                    }

                    if (url.ContainsDuplicateIncomingHreflangAnnotations == true)
                    {
                        hintStatistics.UrlsWithDuplicateIncomingHreflangAnnotations += 1;
                    }

                    if (url.ContainsDuplicateOutgoingHreflangAnnotations == true)
                    {
                        hintStatistics.UrlsWithDuplicateOutgoingHreflangAnnotations += 1;
                    }

                    if (url.ContainsDuplicateOutgoingHreflangUrls == true)
                    {
                        hintStatistics.ContainsDuplicateOutgoingHreflangUrls += 1;
                    }

                    if (url.InvalidIncomingHreflangCount > 0)
                    {
                        hintStatistics.InvalidIncomingHreflangAnnotations += 1;
                    }

                    if (url.InvalidOutgoingHreflangCount > 0)
                    {
                        hintStatistics.InvalidOutgoingHreflangAnnotations += 1;
                    }

                    // Partial reciprocation counts the same as none: SomeReciprocate and Missing
                    // both add one, and any other status adds nothing.
                    if (url.HreflangReciprocalStatus == HreflangReciprocalStatus.Missing ||
                        url.HreflangReciprocalStatus == HreflangReciprocalStatus.SomeReciprocate)
                    {
                        hintStatistics.MissingReciprocalHreflangAnnotations += 1;
                    }

                    if (url.HreflangAndHtmlLanguageMismatch == true)
                    {
                        hintStatistics.UrlsWithHreflangHtmlLanguageMismatchs += 1;
                    }

                    // The page is counted here when it declares hreflang but has a null or empty
                    // HTML language.
                    if (url.Language.IsNullOrEmpty())
                    {
                        hintStatistics.UrlsWithHreflangMissingHtmlLanguage += 1;
                    }

                    if (url.MultipleIncomingHreflangAnnotationTypes == true)
                    {
                        hintStatistics.UrlsWithMultipleHreflangTypes += 1;
                    }

                    // This is an exact, case-sensitive comparison against the literal, so other
                    // spellings of it do not count.
                    if (url.Hreflang == "Multiple") // note, deals with normal and canonical duplicates
                    {
                        hintStatistics.UrlHasMultipleSelfReferencesHreflangAnnotations += 1;
                    }

                    if (url.HreflangFoundInHttpHeader == true)
                    {
                        hintStatistics.UrlsWithHttpHeaderHreflangAnnotations += 1;
                    }

                    if (url.HreflangFoundInSitemap == true)
                    {
                        hintStatistics.UrlsWithHttpXmlSitemapHreflangAnnotations += 1;
                    }

                    if (url.ContainsUnsupportedHreflangTags == true)
                    {
                        hintStatistics.UrlsContainingUnsupportedHreflangTags += 1;
                    }

                    if (url.HasIncomingOrOutgoingHreflang == true)
                    {
                        hintStatistics.UrlsWithHreflangAnnotations += 1;
                    }

                    // Maps indexability to the annotation counters. The two combined
                    // canonicalized-noindex statuses add to both the noindexed and canonicalized
                    // counters, while Nofollow and any unlisted status add nothing.
                    switch (url.IndexableStatus)
                    {
                        case IndexableStatus.Nofollow:
                        default:
                            break;
                        case IndexableStatus.Disallowed:
                            hintStatistics.DisallowedUrlsWithHreflangAnnotations += 1;
                            break;
                        case IndexableStatus.Noindex:
                        case IndexableStatus.NoindexNofollow:
                            hintStatistics.NoindexedUrlsWithHreflangAnnotations += 1;
                            break;
                        case IndexableStatus.Canonicalized:
                        case IndexableStatus.CanonicalizedNofollow:
                            hintStatistics.CanonicalizedUrlsWithHreflangAnnotations += 1;
                            break;
                        case IndexableStatus.CanonicalizedNoindex:
                        case IndexableStatus.CanonicalizedNoindexNofollow:
                            hintStatistics.NoindexedUrlsWithHreflangAnnotations += 1;
                            hintStatistics.CanonicalizedUrlsWithHreflangAnnotations += 1;
                            break;
                    }
                }
                else
                {
                    // Only candidates reach this branch, so a non-indexable internal page without
                    // hreflang is never counted as missing annotations.
                    hintStatistics.UrlsMissingHreflangAnnotations += 1;
                }
            }

            // Candidates must be Indexable when internal, so no URL reaches both this block and
            // the candidate block above. For example, an internal CanonicalizedNoindex page with
            // Hreflang "en" adds one to NoindexedUrlsWithHreflangAnnotations and one to
            // CanonicalizedUrlsWithHreflangAnnotations here. Disallowed adds only to its own
            // counter.
            if (url.UrlType == UrlType.Internal && url.IndexableStatus != IndexableStatus.Indexable && url.Hreflang.IsNotNullOrEmpty())
            {
                switch (url.IndexableStatus)
                {
                    case IndexableStatus.Disallowed:
                        hintStatistics.DisallowedUrlsWithHreflangAnnotations += 1;
                        break;
                    case IndexableStatus.Noindex:
                    case IndexableStatus.NoindexNofollow:
                        hintStatistics.NoindexedUrlsWithHreflangAnnotations += 1;
                        break;
                    case IndexableStatus.Canonicalized:
                    case IndexableStatus.CanonicalizedNofollow:
                        hintStatistics.CanonicalizedUrlsWithHreflangAnnotations += 1;
                        break;
                    case IndexableStatus.CanonicalizedNoindex:
                    case IndexableStatus.CanonicalizedNoindexNofollow:
                        hintStatistics.NoindexedUrlsWithHreflangAnnotations += 1;
                        hintStatistics.CanonicalizedUrlsWithHreflangAnnotations += 1;
                        break;
                }
            }
        }

        /// <summary>
        /// Counts the resource rows matching the type filter, then reads them in windows of
        /// consecutive Id values. Each row is tallied by content type, cache headers, crawl status,
        /// redirects and size. Every query uses the same UrlType filter, so the total and the
        /// per-row counters cover the same set.
        /// </summary>
        private async Task ResourceUrls(IDbConnection connection)
        {
            // The image check further down compares FileByteSize against this value directly, in
            // whatever unit that column holds, and only values strictly above it count.
            var maxImageSize = 100;

            // The total is assigned rather than added, so it replaces any earlier value, unlike
            // the += counters below.
            _statistics.ResourceUrls = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (3,4)").ConfigureAwait(false);

            // With no matching rows the method leaves every other counter untouched. It also never
            // runs the MAX and MIN queries, which would have no row to aggregate.
            if (_statistics.ResourceUrls == 0)
            {
                return;
            }

            // The window width is measured in Id values, not rows. Sparse Ids give batches far
            // smaller than this, and a window can be empty.
            var interval2 = 50000;

            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (3,4)").ConfigureAwait(false);

            var minId = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (3,4)").ConfigureAwait(false);

            // Windows are half-open, which stops a row on a boundary from being read twice. For
            // example, minId 10 gives [10, 50010) and then [50010, 100010).
            var endId = minId + interval2;

            while (true)
            {
                // The Id bounds are integers put straight into the SQL text. Only the listed
                // columns are selected, so any other UrlResource property on the results keeps its
                // default value.
                var results =
                    await
                        connection
                            .QueryAsync<UrlResource>($@"SELECT 
                                                                CacheControl,
                                                                Connection,
                                                                ContentType,
                                                                ContentType,
                                                                CrawlStatus,
                                                                DuplicateCssResource,
                                                                DuplicateJsResource,
                                                                Expires,
                                                                FileByteSize,
                                                                ImageNotOptimised,
                                                                IsMinified,
                                                                IsPlugin,
                                                                IsPrint,
                                                                RedirectPingPong,
                                                                RedirectStatus,
                                                                RedirectUrlStatusCode,
                                                                UrlType
                                                                FROM UrlResource WHERE  Id >= {minId} AND Id < {endId} AND UrlType IN (3,4)")
                            .ConfigureAwait(false);

                // The window moves forward before the results are checked, so an empty window in a
                // gap between Ids still moves the loop on.
                minId = endId;
                endId = minId + interval2;

                // The loop ends only on an empty batch once minId has passed maxId. Example: with
                // minId 10 and maxId 120000, the windows start at 10, 50010 and 100010, then
                // [150010, 200010) returns nothing. At that point minId is 200010, which is at
                // least 120000, so the loop breaks.
                if (!results.HasItems())
                {
                    if (minId >= maxId)
                    {
                        break;
                    }
                    continue;
                }

                foreach (var result in results)
                {
                    //Javascript
                    if (result.ContentType.HasValue)
                    {
                        // A null ContentType skips this switch. Every UrlType other than
                        // InternalResource counts as external here. Only JavaScript, CSS and
                        // images are tallied, so fonts and plugins add to no counter in this
                        // switch.
                        switch (result.ContentType.Value)
                        {
                            case ContentType.Javascript:
                                {
                                    _statistics.ResourceJavaScriptUrls += 1;
                                    if (result.UrlType == UrlType.InternalResource)
                                    {
                                        _statistics.InternalJavaScriptUrls += 1;
                                    }
                                    else
                                    {
                                        _statistics.ExternalJavaScriptUrls += 1;
                                    }
                                    break;
                                }

                            //Css
                            case ContentType.CSS:
                                {
                                    _statistics.ResourceCssUrls += 1;
                                    if (result.UrlType == UrlType.InternalResource)
                                    {
                                        _statistics.InternalCssUrls += 1;
                                    }
                                    else
                                    {
                                        _statistics.ExternalCssUrls += 1;
                                    }
                                    break;
                                }

                            //Image
                            case ContentType.Image:
                                {
                                    _statistics.ResourceImagesUrls += 1;
                                    if (result.UrlType == UrlType.InternalResource)
                                    {
                                        _statistics.InternalImagesUrls += 1;
                                    }
                                    else
                                    {
                                        _statistics.ExternalImagesUrls += 1;
                                    }
                                    break;
                                }
                        }
                    }

                    //Localisation
                    if (result.UrlType == UrlType.InternalResource)
                    {
                        // A null ContentType matches no case, so a resource of unknown type is
                        // never counted as cacheable.
                        switch (result.ContentType)
                        {
                            case ContentType.Image:
                            case ContentType.CSS:
                            case ContentType.Plugin:
                            case ContentType.Javascript:
                            case ContentType.Font:
                                {
                                    _statistics.CacheResourceUrls += 1;
                                    break;
                                }
                        }

                        //If it's a static resource, but it's expiry date is set less than 3600 then
                        //add it to the failed cache hints
                        switch (result.ContentType)
                        {
                            case ContentType.Image:
                            case ContentType.CSS:
                            case ContentType.Plugin:
                            case ContentType.Javascript:
                            case ContentType.Font:
                                // Expires is compared in seconds against one hour (3600) and
                                // thirty days (2,592,000). A null or under-an-hour value adds to
                                // ResourcesNotSettingCacheHeaders. A value strictly between the
                                // two bounds, such as 86400, adds only to
                                // ResourcesDoNotSpecifyLongCacheHeaders. A value of exactly 3600,
                                // or 2,592,000 or more, adds to neither.
                                if (result.Expires == null || result.Expires < 3600)
                                {
                                    _statistics.ResourcesNotSettingCacheHeaders += 1;
                                }
                                if (result.Expires > 3600 && result.Expires < (60 * 60 * 24 * 30))
                                {
                                    _statistics.ResourcesDoNotSpecifyLongCacheHeaders += 1;
                                }
                                break;
                        }
                    }

                    // Disallowed is counted on its own and not as not-successful. Redirect has no
                    // case here and is counted just below. Any other status adds to none of these
                    // counters.
                    switch (result.CrawlStatus)
                    {
                        case CrawlStatus.Success:
                            _statistics.ResourceSuccessfulUrls += 1;
                            break;
                        case CrawlStatus.NotFound:
                            _statistics.ResourceNotFoundUrls += 1;
                            _statistics.ResourceNotSuccessfulUrls += 1;
                            break;
                        case CrawlStatus.Error:
                            _statistics.ResourceErrorUrls += 1;
                            _statistics.ResourceNotSuccessfulUrls += 1;
                            break;
                        case CrawlStatus.Forbidden:
                            _statistics.ResourceForbiddenUrls += 1;
                            _statistics.ResourceNotSuccessfulUrls += 1;
                            break;
                        case CrawlStatus.Timeout:
                            _statistics.ResourceTimedOutUrls += 1;
                            _statistics.ResourceNotSuccessfulUrls += 1;
                            break;
                        case CrawlStatus.Disallowed:
                            _statistics.ResourceDisallowedUrls += 1;
                            break;
                    }

                    //Resource redirects
                    if (result.CrawlStatus == CrawlStatus.Redirect)
                    {
                        _statistics.PageResourceRedirects += 1;
                    }
                    // This is a case-insensitive substring test anywhere in the header, so
                    // "no-cache, Private" counts. It applies only to internal resources.
                    if ((result.UrlType == UrlType.InternalResource)
                        && !string.IsNullOrEmpty(result.CacheControl) && result.CacheControl.IndexOf("private", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        _statistics.StaticContentResourcesCacheControlPrivateHeaders += 1;
                    }

                    // Unlike the cache-control check, this one covers internal and external
                    // resources alike, and any header containing "close" in any case counts.
                    if (!string.IsNullOrEmpty(result.Connection) && result.Connection.IndexOf("close", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        _statistics.ResourcesConnectionClosed += 1;
                    }

                    // Minification, print-stylesheet, plugin and image-size checks apply only to
                    // resources fetched successfully. Failed fetches add none of these counts.
                    if (result.CrawlStatus == CrawlStatus.Success)
                    {
                        switch (result.ContentType)
                        {
                            case ContentType.Javascript:
                                {
                                    // A null IsMinified is not counted, so only resources
                                    // explicitly marked as not minified are reported.
                                    if (result.IsMinified == false)
                                    {
                                        _statistics.JsNotMinified += 1;
                                    }
                                    break; ;
                                }

                            case ContentType.CSS:
                                {
                                    if (result.IsPrint == true)
                                    {
                                        _statistics.PrintStyleSheets += 1;
                                    }
                                    if (result.IsMinified == false)
                                    {
                                        _statistics.CssNotMinified += 1;
                                    }
                                    break;
                                }

                            case ContentType.Plugin:
                                {
                                    if (result.IsPlugin == true)
                                    {
                                        _statistics.UnsupportedBrowserPlugins += 1;
                                    }
                                    break;
                                }

                            case ContentType.Image:
                                {
                                    // A size equal to the limit does not count, and a null
                                    // FileByteSize fails the comparison.
                                    if (result.FileByteSize > maxImageSize)
                                    {
                                        _statistics.ImageSizeTooBig += 1;
                                    }
                                    break;
                                }
                        }
                    }

                    // This stylesheet size check runs whatever the crawl status is, unlike the
                    // success-only checks above. It counts only sizes strictly above 14.5,
                    // compared as a decimal.
                    if (result.ContentType == ContentType.CSS)
                    {
                        if (result.FileByteSize > 14.5m)

                        {
                            _statistics.LargeStyleSheet += 1;
                        }
                    }
                }
            }
        }
    }
}
