/*
 * These methods tally audit counters for a single crawled URL into a shared HintStatistics object.
 * Each takes one UrlResource and the accumulator, only increments counters and returns nothing, so
 * totals build up when the caller passes the same HintStatistics for every URL. None of them reads
 * a counter, so the order in which they run for a URL does not change the results. The sitemap
 * tally also reads the shared _settings field and does nothing unless sitemap crawling and
 * analysis are both enabled. The duplicate tally skips URLs in a pagination series, and the
 * security tally skips URLs whose crawl did not succeed.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Security;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Counts sitemap coverage for one URL, either as a crawlable page missing from the
        /// sitemaps or as a sitemap entry broken down by crawl and indexability outcome.
        /// </summary>
        private void CollectionSitemapUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // Both settings must be on; if either is off the URL adds to no counter here,
            // including NotFoundInSitemaps.
            if (!_settings.CrawlSitemaps || !_settings.DoSitemapAnalysis)
            {
                return;
            }

            // This is the only case where a URL absent from sitemaps is counted. Example: a
            // successfully crawled, indexable HTML page with FoundInSitemap false adds one to
            // NotFoundInSitemaps and returns before any sitemap counter.
            if (!url.FoundInSitemap && url.CrawlStatus == CrawlStatus.Success && url.ContentType == ContentType.HTML && url.IndexableStatus == IndexableStatus.Indexable)
            {
                hintStatistics.NotFoundInSitemaps++;
                return;
            }

            // From here on only HTML URLs listed in a sitemap are counted; non-HTML sitemap
            // entries and other absent URLs add to nothing.
            if (!url.FoundInSitemap || url.ContentType != ContentType.HTML)
                return;

            // SitemapUrls is the total for the breakdowns below; IndexableSitemapUrls plus
            // NonIndexableSitemapUrls always equals the number of URLs that reach this line.
            hintStatistics.SitemapUrls++;

            // A sitemap URL with FoundInCrawl false was not reached through the crawl, so it
            // counts as sitemap-only, split again by indexability.
            if (!url.FoundInCrawl)
            {
                hintStatistics.UrlsOnlyFoundInSitemaps++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.IndexableUrlsOnlyFoundInSitemaps++;
                }
            }

            if (url.IndexableStatus == IndexableStatus.Indexable)
            {
                hintStatistics.IndexableSitemapUrls++;
            }
            else
            {
                hintStatistics.NonIndexableSitemapUrls++;
            }
            
			// A null FoundInMulitpleSitemaps is treated as false.
			if ((url.FoundInMulitpleSitemaps ?? false) == true)
                hintStatistics.UrlsInMultipleSitemaps++;

            // Success and any status not listed here, such as Excluded, fall through without
            // adding to a status counter.
            switch (url.CrawlStatus)
            {
                case CrawlStatus.Redirect:
                    hintStatistics.RedirectedSitemapUrls++;
                    break;
                case CrawlStatus.NotFound:
                    hintStatistics.NotFoundSitemapUrls++;
                    break;
                case CrawlStatus.Error:
                    hintStatistics.ErrorSitemapUrls++;
                    break;
                case CrawlStatus.Forbidden:
                    hintStatistics.ForbiddenSitemapUrls++;
                    break;
                case CrawlStatus.Timeout:
                    hintStatistics.TimeoutSitemapUrls++;
                    break;
                case CrawlStatus.Disallowed:
                    hintStatistics.DisallowedSitemapUrls++;
                    break;
            }

            // Kept as two switches because the combined canonicalized-noindex values belong to
            // both groups. Example: CanonicalizedNoindexNofollow adds one to
            // CanonicalizedSitemapUrls here and one to NoindexedSitemapUrls below.
            switch (url.IndexableStatus)
            {
                case IndexableStatus.Canonicalized:
                case IndexableStatus.CanonicalizedNofollow:
                case IndexableStatus.CanonicalizedNoindex:
                case IndexableStatus.CanonicalizedNoindexNofollow:
                    hintStatistics.CanonicalizedSitemapUrls++;
                    break;
            }

            switch (url.IndexableStatus)
            {
                case IndexableStatus.Noindex:
                case IndexableStatus.NoindexNofollow:
                case IndexableStatus.CanonicalizedNoindex:
                case IndexableStatus.CanonicalizedNoindexNofollow:
                    hintStatistics.NoindexedSitemapUrls++;
                    break;
            }
        }

        /// <summary>
        /// Counts crawl outcomes, HTTP usage, content type and URL-shape problems for one internal
        /// URL, with most problem counters split into indexable and not-indexable parts.
        /// </summary>
        private void CollectInternalUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // Every non-success status adds to InternalNotSuccessfulUrls before the per-status
            // counters.
            if (url.CrawlStatus != CrawlStatus.Success)
            {
                hintStatistics.InternalNotSuccessfulUrls++;
                switch (url.CrawlStatus)
                {
                    // Excluded and Redirect add only to the not-successful total.
                    case CrawlStatus.Excluded:
                    case CrawlStatus.Redirect:
                        break;
                    // NotFound, Error, Forbidden and Timeout each count as broken. Disallowed does
                    // not add to InternalBrokenUrls.
                    case CrawlStatus.NotFound:
                        hintStatistics.InternalNotFoundUrls++;
                        hintStatistics.InternalBrokenUrls++;

                        // AllBrokenLinks only counts broken URLs whose source is an anchor, so
                        // URLs found in other ways add to the broken totals but not here.
                        if (url.UrlSource == UriSource.Anchor)
                            hintStatistics.AllBrokenLinks++;


                        break;
                    case CrawlStatus.Error:
                        hintStatistics.InternalErrorUrls++;
                        hintStatistics.InternalBrokenUrls++;

                        // Only the Error case splits broken URLs by indexability. NotFound,
                        // Forbidden and Timeout URLs add to neither InternalBrokenUrlsIndexable
                        // nor InternalBrokenUrlsNotIndexable.
                        if (url.IndexableStatus != IndexableStatus.Indexable)
                            hintStatistics.InternalBrokenUrlsNotIndexable++;
                        else
                            hintStatistics.InternalBrokenUrlsIndexable++;

                        if (url.UrlSource == UriSource.Anchor)
                            hintStatistics.AllBrokenLinks++;

                        break;
                    case CrawlStatus.Forbidden:
                        hintStatistics.InternalForbiddenUrls++;
                        hintStatistics.InternalBrokenUrls++;

                        if (url.UrlSource == UriSource.Anchor)
                            hintStatistics.AllBrokenLinks++;


                        break;
                    case CrawlStatus.Timeout:
                        hintStatistics.InternalTimedOutUrls++;
                        hintStatistics.InternalBrokenUrls++;

                        if (url.UrlSource == UriSource.Anchor)
                            hintStatistics.AllBrokenLinks++;

                        break;
                    case CrawlStatus.Disallowed:
                        hintStatistics.InternalDisallowedUrls++;
                        break;
                }
            }
            else
            {
                hintStatistics.InternalSuccessfulUrls++;
                // The protocol is compared with the exact string "http". HttpUrls needs HTML
                // content, but the indexable split below counts any content type, so
                // HttpUrlsIndexable plus HttpUrlsNotIndexable can exceed HttpUrls.
                if (url.Protocol == "http")
                {
                    if (url.ContentType == ContentType.HTML)
                    {
                        hintStatistics.HttpUrls++;
                    }

                    if (url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        hintStatistics.HttpUrlsIndexable++;
                    }
                    else
                    {
                        hintStatistics.HttpUrlsNotIndexable++;
                    }
                }
            }

            // The HTML and non-HTML counts include every internal URL, whatever its crawl status.
            if (url.ContentType == ContentType.HTML)
            {
                hintStatistics.InternalHtmlUrls++;
            }
            else
            {
                hintStatistics.InternalNonHtmlUrls++;
            }

            // The flag is nullable. Null or false adds nothing, and only true is counted.
            if (url.UrlPathContainDoubleSlash != null)
            {
                if (url.UrlPathContainDoubleSlash == true)
                {
                    hintStatistics.InternalUrlPathContainDoubleSlash++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        hintStatistics.InternalUrlPathContainDoubleSlashIndexable++;
                    }
                    else
                    {
                        hintStatistics.InternalUrlPathContainDoubleSlashNotIndexable++;
                    }
                }
            }

            // Each flag from here on follows one pattern. A true value adds to the total and to
            // exactly one of its Indexable or NotIndexable parts, so the two parts always sum to
            // the total. Null or false skips all three.
            if (url.UrlPathContainRepetitiveElements == true)
            {
                hintStatistics.InternalUrlPathContainRepetitiveElements++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalUrlPathContainRepetitiveElementsIndexable++;
                }
                else
                {
                    hintStatistics.InternalUrlPathContainRepetitiveElementsNotIndexable++;
                }
            }

            if (url.UrlContainNonAsciiCharacters == true)
            {
                hintStatistics.InternalUrlContainNonAsciiCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalUrlContainNonAsciiCharactersIndexable++;
                }
                else
                {
                    hintStatistics.InternalUrlContainNonAsciiCharactersNotIndexable++;
                }
            }

            // Example: a not-indexable URL containing uppercase letters adds one to
            // InternalUrlContainNonLowerCaseCharacters and one to
            // InternalUrlContainNonLowerCaseCharactersNotIndexable.
            if (url.UrlContainNonLowerCaseCharacters == true)
            {
                hintStatistics.InternalUrlContainNonLowerCaseCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalUrlContainNonLowerCaseCharactersIndexable++;
                }
                else
                {
                    hintStatistics.InternalUrlContainNonLowerCaseCharactersNotIndexable++;
                }
            }

            if (url.UrlContainSpaceCharacters == true)
            {
                hintStatistics.InternalUrlContainSpaceCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalUrlContainSpaceCharactersIndexable++;
                }
                else
                {
                    hintStatistics.InternalUrlContainSpaceCharactersNotIndexable++;
                }
            }

            if (url.QueryStringContainRepetitiveParameters == true)
            {
                hintStatistics.InternalQueryStringContainRepetitiveParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringContainRepetitiveParametersIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringContainRepetitiveParametersNotIndexable++;
                }
            }

            // The query-string flags are independent, so one URL can add to several of these
            // counter groups in the same call.
            if (url.QueryStringContainsQuestionMark == true)
            {
                hintStatistics.InternalQueryStringContainsQuestionMark++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringContainsQuestionMarkIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringContainsQuestionMarkNotIndexable++;
                }
            }

            if (url.QueryStringExceedsThreeKeys == true)
            {
                hintStatistics.InternalQueryStringExceedsThreeKeys++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringExceedsThreeKeysIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringExceedsThreeKeysNotIndexable++;
                }
            }

            if (url.QueryStringContainsSortedParameters == true)
            {
                hintStatistics.InternalQueryStringContainsSortedParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringContainsSortedParametersIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringContainsSortedParametersNotIndexable++;
                }
            }

            if (url.QueryStringContainsSearchParameters == true)
            {
                hintStatistics.InternalQueryStringContainsSearchParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringContainsSearchParametersIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringContainsSearchParametersNotIndexable++;
                }
            }

            if (url.QueryStringContainsPaginatedParameters == true)
            {
                hintStatistics.InternalQueryStringContainsPaginatedParameters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.InternalQueryStringContainsPaginatedParametersIndexable++;
                }
                else
                {
                    hintStatistics.InternalQueryStringContainsPaginatedParametersNotIndexable++;
                }
            }
        }

        /// <summary>
        /// Counts, for one URL, which kinds of duplication it takes part in, one increment per
        /// kind.
        /// </summary>
        private void CollectDuplicateContentData(UrlResource url, HintStatistics hintStatistics)
        {
            // URLs in a pagination series are left out of every duplicate counter, since the
            // method returns before any of them.
            if (url.IsPartOfPaginationSeries == true)
            {
                return;
            }

            // Only whether a count is positive matters. Example: DuplicateTitleCount of 5 still
            // adds one to UrlsWithDuplicateTitle, so these counters are numbers of URLs, not
            // numbers of duplicate pairs.
            if (url.DuplicateContentCount > 0)
            {
                hintStatistics.UrlsWithDuplicateContent++;
            }

            if (url.DuplicateTitleCount > 0)
            {
                hintStatistics.UrlsWithDuplicateTitle++;
            }

            if (url.DuplicateH1Count > 0)
            {
                hintStatistics.UrlsWithDuplicateH1++;
            }

            if (url.DuplicateMetaDescriptionCount > 0)
            {
                hintStatistics.UrlsWithDuplicateMetaDescription++;
            }

            // The combined title-and-meta-description counter is checked on its own, so a URL can
            // add to it as well as to the separate title and meta description counters.
            if (url.DuplicateTitleAndMetaDescriptionCount > 0)
            {
                hintStatistics.UrlsWithDuplicateTitleAndMetaDescription++;
            }

            // DuplicateUrlCount feeds the counter for the same path and query string in a
            // different order.
            if (url.DuplicateUrlCount > 0)
            {
                hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder++;
            }

            if (url.NearDuplicateCount > 0)
            {
                hintStatistics.NearDuplicate++;
            }
        }

        /// <summary>
        /// Counts missing security headers and risky page content for one successfully crawled URL.
        /// </summary>
        private void CollectSecurityUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // A URL whose crawl did not succeed adds to no security counter.
            if (url.CrawlStatus != CrawlStatus.Success)
            {
                return;
            }

            // The checks in this block apply only to HTML responses.
            if (url.ContentType == ContentType.HTML)
            {
                // A null value is treated the same as false, so an unknown policy counts as
                // missing.
                if (url.HasContentSecurityPolicy == null || url.HasContentSecurityPolicy == false)
                {
                    hintStatistics.MissingContentSecurityPolicy++;
                }

                // The resource and link counts below are per page, and a positive value adds one
                // for the URL whatever its size. For example, three protocol-relative resources
                // still add one to HasProtocolRelativeResources.
                if (url.ProtocolRelativeResources > 0)
                {
                    hintStatistics.HasProtocolRelativeResources++;
                }

                if (url.VulnerableLinks > 0)
                {
                    hintStatistics.HasVulnerableLinks++;
                }

                if (url.CdnScriptsWithoutIntegrity > 0)
                {
                    hintStatistics.HasCdnScriptsWithoutIntegrity++;
                }

                if (url.CdnStylesheetsWithoutIntegrity > 0)
                {
                    hintStatistics.HasCdnStylesheetsWithoutIntegrity++;
                }

                if (url.UnsecuredResourceCount > 0)
                {
                    hintStatistics.LoadsUnsecureResources++;
                }

                if (url.ContainsPasswordFieldOnHttp == true)
                {
                    hintStatistics.ContainsPasswordFieldOnHttp++;
                }

                if (url.ContainsFormHttpsToHttp == true)
                {
                    hintStatistics.ContainsFormHttpsToHttp++;
                }

                // A null value and None are both counted as missing.
                if (url.XssProtection == null || url.XssProtection == XssProtection.None)
                {
                    hintStatistics.MissingXssProtection++;
                }

                if (url.LeaksServerInformation == true)
                {
                    hintStatistics.LeaksServerInformation++;
                }

                if (url.XFrameOptions == null || url.XFrameOptions == XFrameOptions.None)
                {
                    hintStatistics.MissingXFrameOptions++;
                }
            }


            // These three header checks apply to every successful URL, HTML or not, and treat null
            // the same as None.
            if (url.StrictTransportSecurity == null || url.StrictTransportSecurity == StrictTransportSecurity.None)
            {
                hintStatistics.MissingStrictTransportSecurity++;
            }

            if (url.ReferrerPolicy == null || url.ReferrerPolicy == ReferrerPolicy.None)
            {
                hintStatistics.MissingReferrerPolicy++;
            }

            if (url.XContentTypeOptions == null || url.XContentTypeOptions == XContentTypeOptions.None)
            {
                hintStatistics.MissingXContentTypeOptions++;
            }
        }
    }
}
