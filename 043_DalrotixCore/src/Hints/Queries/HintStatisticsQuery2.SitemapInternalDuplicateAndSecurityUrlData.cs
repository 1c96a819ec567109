/*
 * Tallies audit statistics one URL at a time: each of the four methods takes a UrlResource, reads
 * its crawl, content-type, indexability and flag properties, and increments counters on the shared
 * _statistics object. The sitemap method also reads _settings and does nothing unless sitemap
 * crawling and sitemap analysis are both enabled. Nothing here resets or decrements a counter, so
 * the totals reflect every call made on this instance, and calling a method twice for the same URL
 * counts it twice. The methods do not depend on each other's results, so their relative order does
 * not change any count.
 */
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Data;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Security;
using WebsiteAuditCrawlSettings = Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region INTERNAL

        /// <summary>
        /// Counts sitemap-related statistics for one URL. Only the NotFoundInSitemaps check looks
        /// at URLs absent from sitemaps; every later counter is restricted to HTML URLs that were
        /// found in a sitemap.
        /// </summary>
        private void CollectionSitemapUrlData(UrlResource url)
        {
            // Both settings must be true; if either is false, no sitemap counter is touched for
            // this URL, including NotFoundInSitemaps.
            if (!_settings.CrawlSitemaps || !_settings.DoSitemapAnalysis)
            {
                return;
            }

            // This check runs before the sitemap filter below because it targets URLs missing from
            // sitemaps, which that filter would return early on. Only successfully crawled,
            // indexable HTML pages count.
            if (!url.FoundInSitemap
                && url.CrawlStatus == CrawlStatus.Success
                && url.ContentType == ContentType.HTML
                && url.IndexableStatus == IndexableStatus.Indexable)
            {
                _statistics.NotFoundInSitemaps++;
            }

            // Non-HTML sitemap entries stop here, so they are not included in SitemapUrls or in
            // any breakdown that follows.
            if (!url.FoundInSitemap || url.ContentType != ContentType.HTML)
                return;

            _statistics.SitemapUrls++;

            // These URLs appeared in a sitemap but were never reached while following links during
            // the crawl.
            if (!url.FoundInCrawl)
            {
                _statistics.UrlsOnlyFoundInSitemaps++;

                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.IndexableUrlsOnlyFoundInSitemaps++;
                }
            }

            // Every URL that reaches this point goes into exactly one of these two counters, so
            // together they add up to the SitemapUrls increments. For example, 10 sitemap HTML
            // URLs with 7 indexable give 7 indexable and 3 non-indexable.
            if (url.IndexableStatus == IndexableStatus.Indexable)
            {
                _statistics.IndexableSitemapUrls++;
            }
            else
            {
                _statistics.NonIndexableSitemapUrls++;
            }

            // Only an explicit true counts here.
            if (url.FoundInMulitpleSitemaps == true)
            {
                _statistics.UrlsInMultipleSitemaps++;
            }

            // Success and any status not listed leave every counter unchanged, and each URL adds
            // to at most one of these crawl-status counters.
            switch (url.CrawlStatus)
            {
                case CrawlStatus.Redirect:
                    _statistics.RedirectedSitemapUrls++;
                    break;
                case CrawlStatus.NotFound:
                    _statistics.NotFoundSitemapUrls++;
                    break;
                case CrawlStatus.Error:
                    _statistics.ErrorSitemapUrls++;
                    break;
                case CrawlStatus.Forbidden:
                    _statistics.ForbiddenSitemapUrls++;
                    break;
                case CrawlStatus.Timeout:
                    _statistics.TimeoutSitemapUrls++;
                    break;
                case CrawlStatus.Disallowed:
                    _statistics.DisallowedSitemapUrls++;
                    break;
            }

            // All four canonicalized variants share one counter. The noindex switch below is
            // separate, so a CanonicalizedNoindex URL increments both CanonicalizedSitemapUrls and
            // NoindexedSitemapUrls.
            switch (url.IndexableStatus)
            {
                case IndexableStatus.Canonicalized:
                case IndexableStatus.CanonicalizedNofollow:
                case IndexableStatus.CanonicalizedNoindex:
                case IndexableStatus.CanonicalizedNoindexNofollow:
                    _statistics.CanonicalizedSitemapUrls++;
                    break;
            }

            switch (url.IndexableStatus)
            {
                case IndexableStatus.Noindex:
                case IndexableStatus.NoindexNofollow:
                case IndexableStatus.CanonicalizedNoindex:
                case IndexableStatus.CanonicalizedNoindexNofollow:
                    _statistics.NoindexedSitemapUrls++;
                    break;
            }
        }

        /// <summary>
        /// Counts internal-URL statistics with no settings gate. It covers the crawl outcome, the
        /// HTML and non-HTML split, and a set of URL path and query-string flags, each with an
        /// indexable and non-indexable breakdown.
        /// </summary>
        private void CollectInternalUrlData(UrlResource url)
        {
            // Every non-success URL adds to InternalNotSuccessfulUrls before the switch, whichever
            // case follows.
            if (url.CrawlStatus != CrawlStatus.Success)
            {
                _statistics.InternalNotSuccessfulUrls++;

                switch (url.CrawlStatus)
                {
                    // Redirect and Excluded count only as not successful. Disallowed gets its own
                    // counter but is not treated as broken. Only NotFound, Error, Forbidden and
                    // Timeout add to InternalBrokenUrls.
                    case CrawlStatus.Redirect:
                    case CrawlStatus.Excluded:
                        break;
                    case CrawlStatus.NotFound:
                        _statistics.InternalNotFoundUrls++;
                        _statistics.InternalBrokenUrls++;
                        // AllBrokenLinks only grows for broken URLs whose source is an anchor, so
                        // within this method it never exceeds InternalBrokenUrls.
                        if (url.UrlSource == UriSource.Anchor)
                            _statistics.AllBrokenLinks++;
                        break;
                    case CrawlStatus.Error:
                        _statistics.InternalErrorUrls++;
                        _statistics.InternalBrokenUrls++;
                        // Only the Error case splits broken URLs by indexability. As a result,
                        // InternalBrokenUrlsIndexable and InternalBrokenUrlsNotIndexable together
                        // equal InternalErrorUrls rather than InternalBrokenUrls.
                        if (url.IndexableStatus != IndexableStatus.Indexable)
                        {
                            _statistics.InternalBrokenUrlsNotIndexable++;
                        }
                        else
                        {
                            _statistics.InternalBrokenUrlsIndexable++;
                        }
                        if (url.UrlSource == UriSource.Anchor)
                            _statistics.AllBrokenLinks++;
                        break;
                    case CrawlStatus.Forbidden:
                        _statistics.InternalForbiddenUrls++;
                        _statistics.InternalBrokenUrls++;
                        if (url.UrlSource == UriSource.Anchor)
                            _statistics.AllBrokenLinks++;
                        break;
                    case CrawlStatus.Timeout:
                        _statistics.InternalTimedOutUrls++;
                        _statistics.InternalBrokenUrls++;
                        if (url.UrlSource == UriSource.Anchor)
                            _statistics.AllBrokenLinks++;
                        break;
                    case CrawlStatus.Disallowed:
                        _statistics.InternalDisallowedUrls++;
                        break;
                }
            }
            else
            {
                _statistics.InternalSuccessfulUrls++;

                // This is an exact, case-sensitive string comparison, so only the lowercase "http"
                // matches. HttpUrls is limited to HTML, but the indexable split below applies to
                // every content type. For example, one HTML page and one image, both indexable,
                // give HttpUrls 1 and HttpUrlsIndexable 2.
                if (url.Protocol == "http")
                {
                    if (url.ContentType == ContentType.HTML)
                        _statistics.HttpUrls++;

                    if (url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        _statistics.HttpUrlsIndexable++;
                    }
                    else
                    {
                        _statistics.HttpUrlsNotIndexable++;
                    }
                }
            }

            // This runs for every URL regardless of crawl status, and each URL lands in exactly
            // one of these two counters.
            if (url.ContentType != ContentType.HTML)
            {
                _statistics.InternalNonHtmlUrls++;
            }
            else
            {
                _statistics.InternalHtmlUrls++;
            }

            // The null check followed by Value works the same as the == true comparisons used by
            // the flags below: an unset flag counts as false.
            if (url.UrlPathContainDoubleSlash != null && url.UrlPathContainDoubleSlash.Value)
            {
                _statistics.InternalUrlPathContainDoubleSlash++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalUrlPathContainDoubleSlashIndexable++;
                }
                else
                {
                    _statistics.InternalUrlPathContainDoubleSlashNotIndexable++;
                }
            }

            // Each flag block follows the same pattern, a total plus an indexable or non-indexable
            // increment, so each pair adds up to its total. The flags are independent, so one URL
            // can raise several of them.
            if (url.UrlPathContainRepetitiveElements == true)
            {
                _statistics.InternalUrlPathContainRepetitiveElements++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalUrlPathContainRepetitiveElementsIndexable++;
                }
                else
                {
                    _statistics.InternalUrlPathContainRepetitiveElementsNotIndexable++;
                }
            }

            if (url.UrlContainNonAsciiCharacters == true)
            {
                _statistics.InternalUrlContainNonAsciiCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalUrlContainNonAsciiCharactersIndexable++;
                }
                else
                {
                    _statistics.InternalUrlContainNonAsciiCharactersNotIndexable++;
                }
            }

            if (url.UrlContainNonLowerCaseCharacters == true)
            {
                _statistics.InternalUrlContainNonLowerCaseCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalUrlContainNonLowerCaseCharactersIndexable++;
                }
                else
                {
                    _statistics.InternalUrlContainNonLowerCaseCharactersNotIndexable++;
                }
            }

            if (url.UrlContainSpaceCharacters == true)
            {
                _statistics.InternalUrlContainSpaceCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalUrlContainSpaceCharactersIndexable++;
                }
                else
                {
                    _statistics.InternalUrlContainSpaceCharactersNotIndexable++;
                }
            }

            // The query-string flags use the same pattern and, like the path flags, are not
            // filtered by crawl status or content type.
            if (url.QueryStringContainRepetitiveParameters == true)
            {
                _statistics.InternalQueryStringContainRepetitiveParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringContainRepetitiveParametersIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringContainRepetitiveParametersNotIndexable++;
                }
            }

            if (url.QueryStringContainsQuestionMark == true)
            {
                _statistics.InternalQueryStringContainsQuestionMark++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringContainsQuestionMarkIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringContainsQuestionMarkNotIndexable++;
                }
            }

            if (url.QueryStringExceedsThreeKeys == true)
            {
                _statistics.InternalQueryStringExceedsThreeKeys++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringExceedsThreeKeysIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringExceedsThreeKeysNotIndexable++;
                }
            }

            if (url.QueryStringContainsSortedParameters == true)
            {
                _statistics.InternalQueryStringContainsSortedParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringContainsSortedParametersIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringContainsSortedParametersNotIndexable++;
                }
            }

            if (url.QueryStringContainsSearchParameters == true)
            {
                _statistics.InternalQueryStringContainsSearchParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringContainsSearchParametersIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringContainsSearchParametersNotIndexable++;
                }
            }

            if (url.QueryStringContainsPaginatedParameters == true)
            {
                _statistics.InternalQueryStringContainsPaginatedParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.InternalQueryStringContainsPaginatedParametersIndexable++;
                }
                else
                {
                    _statistics.InternalQueryStringContainsPaginatedParametersNotIndexable++;
                }
            }
        }

        /// <summary>
        /// Skips any URL in a pagination series, then counts URLs that have at least one duplicate
        /// of each kind. These are URL counts, not duplicate counts: a page with
        /// DuplicateTitleCount 3 adds 1 to UrlsWithDuplicateTitle. Several duplicate counters can
        /// rise for the same URL.
        /// </summary>
        private void CollectDuplicateContentData(UrlResource url, HintStatistics templateHintStatistics)
        {
            if (url.IsPartOfPaginationSeries == true)
            {
                return;
            }

            if (url.DuplicateContentCount > 0)
            {
                _statistics.UrlsWithDuplicateContent++;
            }

            if (url.DuplicateTitleCount > 0)
            {
                _statistics.UrlsWithDuplicateTitle++;
            }

            if (url.DuplicateH1Count > 0)
            {
                _statistics.UrlsWithDuplicateH1++;
            }

            if (url.DuplicateMetaDescriptionCount > 0)
            {
                _statistics.UrlsWithDuplicateMetaDescription++;
            }

            if (url.DuplicateTitleAndMetaDescriptionCount > 0)
            {
                _statistics.UrlsWithDuplicateTitleAndMetaDescription++;
            }

            // DuplicateUrlCount feeds the counter for URLs with the same path and query string in
            // a different order.
            if (url.DuplicateUrlCount > 0)
            {
                _statistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder++;
            }

            if (url.NearDuplicateCount > 0)
            {
                _statistics.NearDuplicate++;
            }
        }

        /// <summary>
        /// Counts security findings only for successful responses. The page-level checks apply to
        /// HTML only, while the last three header checks apply to any content type.
        /// </summary>
        private void CollectSecurityUrlData(UrlResource url)
        {
            if (url.CrawlStatus != CrawlStatus.Success)
            {
                return;
            }

            // security
            if (url.ContentType == ContentType.HTML)
            {
                // A null value, meaning nothing recorded, is counted as missing, the same as an
                // explicit false.
                if (url.HasContentSecurityPolicy == null || url.HasContentSecurityPolicy == false)
                {
                    _statistics.MissingContentSecurityPolicy++;
                }

                // These counters record how many pages have at least one such resource or link,
                // not the number of resources. A page with 5 protocol-relative resources adds 1.
                if (url.ProtocolRelativeResources > 0)
                {
                    _statistics.HasProtocolRelativeResources++;
                }

                if (url.VulnerableLinks > 0)
                {
                    _statistics.HasVulnerableLinks++;
                }

                if (url.CdnScriptsWithoutIntegrity > 0)
                {
                    _statistics.HasCdnScriptsWithoutIntegrity++;
                }

                if (url.CdnStylesheetsWithoutIntegrity > 0)
                {
                    _statistics.HasCdnStylesheetsWithoutIntegrity++;
                }

                if (url.UnsecuredResourceCount > 0)
                {
                    _statistics.LoadsUnsecureResources++;
                }

                if (url.ContainsPasswordFieldOnHttp == true)
                {
                    _statistics.ContainsPasswordFieldOnHttp++;
                }

                if (url.ContainsFormHttpsToHttp == true)
                {
                    _statistics.ContainsFormHttpsToHttp++;
                }

                // Both null and None are treated as a missing header. The same rule applies to the
                // X-Frame-Options check below and to the three header checks after the HTML block.
                if (url.XssProtection == null || url.XssProtection == XssProtection.None)
                {
                    _statistics.MissingXssProtection++;
                }

                if (url.LeaksServerInformation == true)
                {
                    _statistics.LeaksServerInformation++;
                }

                if (url.XFrameOptions == null || url.XFrameOptions == XFrameOptions.None)
                {
                    _statistics.MissingXFrameOptions++;
                }
            }

            // These three checks sit outside the HTML block, so a successful non-HTML response
            // such as an image can still add to the missing Strict-Transport-Security,
            // Referrer-Policy and X-Content-Type-Options counters.
            if (url.StrictTransportSecurity == null || url.StrictTransportSecurity == StrictTransportSecurity.None)
            {
                _statistics.MissingStrictTransportSecurity++;
            }

            if (url.ReferrerPolicy == null || url.ReferrerPolicy == ReferrerPolicy.None)
            {
                _statistics.MissingReferrerPolicy++;
            }

            if (url.XContentTypeOptions == null || url.XContentTypeOptions == XContentTypeOptions.None)
            {
                _statistics.MissingXContentTypeOptions++;
            }
        }

        #endregion
    }
}
