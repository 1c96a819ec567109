/*
 * Turns crawled URL records into hint counters. The per-URL methods each bump a tally for every
 * front-end, viewport, link or anchor condition the URL meets, and most link tallies are also
 * split into an indexable and a not-indexable counter. Sitemaps adds two row counts read from the
 * XmlSitemap table. The two Coverage overloads turn a count and a total into a percentage and add
 * decimal places when the value is very small. The per-URL methods only add to counters and never
 * reset them, so a caller that sums over several runs must start from fresh statistics objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Url = Dalrotix.Core.WebsiteAuditor.Urls.UrlResource;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Adds this URL's front-end findings to the given statistics object, at most one increment
        /// per counter. Nothing is counted unless the crawl settings enable front-end checks.
        /// </summary>
        private void CollectFrontendUrlData(Url url, HintStatistics hintStatistics)
        {
            // Limits used below. Each test is a strict greater-than, so a value equal to a limit
            // is not counted.
            int pageWeightRecommendation = 1600;
            int htmlRecommendation = 500;

            // Returning here skips every counter in this method, including the checks that need
            // _isChromeCrawl.
            if (!_websiteAuditCrawl.Settings.DoFrontend) return;

            if (url.PageByteSize > pageWeightRecommendation) hintStatistics.MobilePageByteSizeTooBig++;
            // Comparing with true means a null value, if the property allows it, is not counted.
            if (url.MissingViewport == true) hintStatistics.MissingViewport++;
            if (url.HasMultipleViewports == true) hintStatistics.MultipleViewports++;

            // WidthMissing and WidthSet are separate values of one property, so a URL adds to at
            // most one of these two counters. The same holds for the two initial-scale checks
            // below.
            if (url.ViewportWidth == Html.ViewportError.WidthMissing) hintStatistics.HasViewportWidthMissing++;
            if (url.ViewportWidth == Html.ViewportError.WidthSet) hintStatistics.HasViewportWidthErrorSet++;

            if (url.ViewportInitialScale == Html.ViewportError.InitialScaleMissing) hintStatistics.HasViewportInitialScaleMissing++;
            if (url.ViewportInitialScale == Html.ViewportError.InitialScaleSet) hintStatistics.HasViewportInitialScaleSet++;
            if (url.ViewportUserScalable == Html.ViewportError.UserScalableSet) hintStatistics.HasViewportUserScalableSet++;
            if (url.ViewportMaximumScale == Html.ViewportError.MaximumScaleSet) hintStatistics.HasViewportMaximumScaleSet++;
            if (url.ViewportMinimumScale == Html.ViewportError.MinimumScaleSet) hintStatistics.HasViewportMinimumScaleSet++;
                                                       
            // As with the limits above, a time of exactly 600 is not counted.
            if (url.TimeToFirstByte > 600) hintStatistics.SlowServerResponseTime++;
            if (url.FileByteSize > htmlRecommendation) hintStatistics.HtmlSizeTooBig++;
            // Only an explicit false counts. A null value, if the property allows it, leaves the
            // counter unchanged.
            if (url.HtmlResponseContainsContent == false) hintStatistics.HtmlResponseDoesNotContainContent++;

            // These five checks run only when _isChromeCrawl is set. Otherwise their counters stay
            // unchanged for every URL.
            if (_isChromeCrawl)
            {
                // Counted only when the URL has no viewport error recorded and
                // SizeContentToViewport is explicitly false, so a URL with a broken viewport is
                // not counted here a second time.
                if (!url.ViewportError.HasValue && url.SizeContentToViewport == false) hintStatistics.ContentDoesNotScaleToDevice++;
                if (url.TapTargetsTooSmall == true) hintStatistics.TapTargetsTooSmall++;
                // The lower bound leaves out a size of 0. For example, 11 counts, while 0 and 12
                // do not.
                if (url.BaseFontSize > 0 && url.BaseFontSize < 12) hintStatistics.FontSizeTooSmall++;
                if (url.ConsoleMessages > 0) hintStatistics.HasConsoleMessages++;
                if (url.JavaScriptErrors > 0) hintStatistics.HasJavaScriptErrors++;
            }
        }

        /// <summary>
        /// Adds this URL's link findings to the counters. Each condition that matches adds one to
        /// its total and one to either the Indexable or the NotIndexable counter. Any
        /// IndexableStatus other than Indexable goes to NotIndexable. Only the first block writes
        /// to the hintStatistics parameter. All later blocks write to the _statistics field.
        /// </summary>
        private void CollectLinkUrlData(Url url, HintStatistics hintStatistics)
        {
            
            // Matches URLs reached only through nofollow internal links: at least one nofollow
            // inlink and no followed ones. A URL with 2 nofollow and 1 followed inlink is not
            // counted.
            if (url.InternalNofollowInlinkCount > 0 && url.InternalFollowInlinkCount == 0)
            {
                hintStatistics.UrlsWithNofollowedIncomingLinks++;

                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    hintStatistics.UrlsWithNofollowedIncomingLinksIndexable++;
                }
                else
                {
                    hintStatistics.UrlsWithNofollowedIncomingLinksNotIndexable++;
                }
            }

            // These four flags are counted only when explicitly true, with no indexability split.
            if (url.LinksToNoindexAndNofollowUrls == true) _statistics.UrlsLinkingToNoindexAndNofollowUrls++;
            if (url.LinksToDisallowedUrls == true) _statistics.UrlsLinkingToDisallowedUrls++;
            if (url.LinksToCanonicalizedUrls == true) _statistics.UrlsLinkingToCanonicalizedUrls++;
            if (url.LinksToRedirectingUrls == true) _statistics.UrlsLinkingToRedirectingUrls++;

            // Zero outgoing links counts. A null count, if the property allows it, does not match
            // == 0.
            if (url.OutgoingLinkCount == 0)
            {
                _statistics.UrlsWithNoOutgoingLinks++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.UrlsWithNoOutgoingLinksIndexable++;
                }
                else
                {
                    _statistics.UrlsWithNoOutgoingLinksNotIndexable++;
                }
            }

            // Exactly one followed inlink URL matches. Zero or two do not.
            if (url.InternalFollowedInlinkUrlCount == 1)
            {
                _statistics.UrlsWithOnlyOneFollowedLink++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.UrlsWithOnlyOneFollowedLinkIndexable++;
                }
                else
                {
                    _statistics.UrlsWithOnlyOneFollowedLinkNotIndexable++;
                }
            }

            // Both null and 0 count as having no internal inlinks here. The next-prev check
            // further down differs, because there a null count does not match == 0.
            if ((url.UrlSource == UriSource.Anchor || url.UrlSource == UriSource.AnchorInContent) && (!url.InternalInlinkCount.HasValue || url.InternalInlinkCount == 0))
            {
                _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable++;
                }
                else
                {
                    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable++;
                }
            }

            if (url.IncomingLinksAreMixOfFollowAndNofollow == true)
            {
                _statistics.LinksAreMixOfFollowAndNofollow++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.LinksAreMixOfFollowAndNofollowIndexable++;
                }
                else
                {
                    _statistics.LinksAreMixOfFollowAndNofollowNotIndexable++;
                }
            }

            // anchor attribute issues
            if (url.AnchorsWithUrlInOnclickAttribute > 0)
            {
                // Each anchor check adds at most one per URL, however many anchors on the page
                // match. A page with five such anchors still adds one.
                _statistics.HasAnchorWithUrlInOnclickAttribute++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorWithUrlInOnclickAttributeIndexable++;
                }
                else
                {
                    _statistics.HasAnchorWithUrlInOnclickAttributeNotIndexable++;
                }
            }

            if (url.AnchorsWithMalformedHref > 0)
            {
                _statistics.HasAnchorWithMalformedHref++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorWithMalformedHrefIndexable++;
                }
                else
                {
                    _statistics.HasAnchorWithMalformedHrefNotIndexable++;
                }
            }

            if (url.AnchorsWithNoText > 0)
            {
                _statistics.HasAnchorWithNoText++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorWithNoTextIndexable++;
                }
                else
                {
                    _statistics.HasAnchorWithNoTextNotIndexable++;
                }
            }

            if (url.AnchorsWithNonDescriptiveText > 0)
            {
                _statistics.HasAnchorWithNonDescriptiveText++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorWithNonDescriptiveTextIndexable++;
                }
                else
                {
                    _statistics.HasAnchorWithNonDescriptiveTextNotIndexable++;
                }
            }

            // This check uses inlinks from other pages to this URL, unlike the neighbouring
            // checks, which look at anchors on this page.
            if (url.FollowInlinksWithNonDescriptiveText > 0)
            {
                _statistics.HasIncomingFollowLinksWithNonDescriptiveText++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexable++;
                }
                else
                {
                    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable++;
                }
            }

            if (url.ImageAnchorsWithNoAltText > 0)
            {
                _statistics.HasImageAnchorWithNoAltText++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasImageAnchorWithNoAltTextIndexable++;
                }
                else
                {
                    _statistics.HasImageAnchorWithNoAltTextNotIndexable++;
                }
            }

            if (url.AnchorsWithEmptyHref > 0)
            {
                _statistics.HasAnchorWithEmptyHref++;

                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorWithEmptyHrefIndexable++;
                }
                else
                {
                    _statistics.HasAnchorWithEmptyHrefNotIndexable++;
                }
            }

            if (url.AnchorsWithLeadingOrTrailingWhitespaceCharacters > 0)
            {
                _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharacters++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable++;
                }
                else
                {
                    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable++;
                }
            }

            if (url.AnchorsWithUsernameAndPasswordInUrl > 0)
            {
                _statistics.HasLinkWithUsernameAndPasswordInUrl++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasLinkWithUsernameAndPasswordInUrlIndexable++;
                }
                else
                {
                    _statistics.HasLinkWithUsernameAndPasswordInUrlNotIndexable++;
                }
            }

            if (url.AnchorsPointToNoHttpProtocol > 0)
            {
                _statistics.HasLinkPointToNoHttpProtocol++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasLinkPointToNoHttpProtocolIndexable++;
                }
                else
                {
                    _statistics.HasLinkPointToNoHttpProtocolNotIndexable++;
                }
            }

            if (url.AnchorsWithLocalHost > 0)
            {
                _statistics.HasAnchorReferencingLocalHost++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorReferencingLocalHostIndexable++;
                }
                else
                {
                    _statistics.HasAnchorReferencingLocalHostNotIndexable++;
                }
            }

            if (url.AnchorsWithLocalFile > 0)
            {
                _statistics.HasAnchorReferencingFilePath++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HasAnchorReferencingFilePathIndexable++;
                }
                else
                {
                    _statistics.HasAnchorReferencingFilePathNotIndexable++;
                }
            }

            // Protocol is compared with "https" by exact, case-sensitive string equality, so a
            // differently cased value would not match. Only https pages with the mixed-protocol
            // flag set count.
            if (url.LinksToMixedProtocol == true && url.Protocol == "https")
            {
                _statistics.HttpsUrlLinkingToHttpUrl++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.HttpsUrlLinkingToHttpUrlIndexable++;
                }
                else
                {
                    _statistics.HttpsUrlLinkingToHttpUrlNotIndexable++;
                }
            }
            
            if (url.UrlSource is UriSource.CanonicalHTTPHeader or UriSource.CanonicalLink)
            {
                // GetValueOrDefault treats a null inlink count as 0, so an HTML canonical target
                // with no recorded inlinks is counted as orphaned.
                if (url.ContentType == ContentType.HTML && url.InternalInlinkUrlCount.GetValueOrDefault() == 0)
                {
                    _statistics.OrphanedCanonicalUrl++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        _statistics.OrphanedCanonicalUrlIndexable++;
                    }
                    else
                    {
                        _statistics.OrphanedCanonicalUrlNotIndexable++;
                    }
                }
            }
            
            if (url.UrlSource is UriSource.AutoFollowNext or UriSource.AutoFollowPrevious or UriSource.AutoFollowNextHTTPHeader or UriSource.AutoFollowPreviousHTTPHeader)
            {   
                // This is a lifted comparison, so a null InternalInlinkCount does not equal 0 and
                // such URLs are not counted, unlike the check at the canonical block above.
                if(url.InternalInlinkCount == 0)
                {
                    _statistics.OrphanedNextPrevUrl++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                    {
                        _statistics.OrphanedNextPrevUrlIndexable++;
                    }else
                    {
                        _statistics.OrphanedNextPrevUrlNotIndexable++;
                    }
                }
            }
            

            // The greater-than test relies on the numeric order of UriSource values. Only sources
            // declared with a higher value than Root pass, so the root URL itself is never counted
            // as orphaned.
            if (url.UrlSource > UriSource.Root && url.IsOrphaned == true)
            {
                _statistics.OrphanedUrls++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                {
                    _statistics.OrphanedUrlsIndexable++;
                }
                else
                {
                    _statistics.OrphanedUrlsNotIndexable++;
                }
            }
        }

        /// <summary>
        /// Runs two scalar queries one after the other on the same connection and stores the counts
        /// of index sitemaps and of ordinary sitemaps. A row whose IsIndex is neither 1 nor 0 is
        /// counted in neither.
        /// </summary>
        private async Task Sitemaps(IDbConnection connection)
        {
            _statistics.IndexSitemaps = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM XmlSitemap WHERE IsIndex = 1").ConfigureAwait(false);
            _statistics.Sitemaps = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM XmlSitemap WHERE IsIndex = 0").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns count as a percentage of total. It rounds to two decimals, half away from zero,
        /// and only adds decimal places, up to five, while the rounded value stays below the next
        /// threshold. A zero total or count returns 0 and never divides by zero.
        /// </summary>
        private decimal Coverage(int total, int count)
        {
            if (total == 0 || count == 0)
            {
                return 0M;
            }

            // 100 is divided by total before multiplying by count. For total 3 and count 1 this
            // gives 33.33.
            decimal percent = Math.Round(100 / (decimal)total * count, 2, MidpointRounding.AwayFromZero);
            if (percent < 0.01m)
            {
                // For total 200000 and count 1 the raw value is 0.0005. Two decimals give 0.00, so
                // it is re-rounded to three decimals, giving 0.001, which passes the next test and
                // is returned.
                percent = Math.Round(100 / (decimal)total * count, 3, MidpointRounding.AwayFromZero);
            }
            if (percent < 0.001m)
            {
                percent = Math.Round(100 / (decimal)total * count, 4, MidpointRounding.AwayFromZero);
            }
            if (percent < 0.0001m)
            {
                // At most five decimals are used. A value that still rounds to zero at five
                // decimals is returned as 0.
                percent = Math.Round(100 / (decimal)total * count, 5, MidpointRounding.AwayFromZero);
            }

            return percent;
        }

        /// <summary>
        /// Same as the int overload, for totals that need a long. The rounding steps and the
        /// thresholds are identical, so a change to one overload must be mirrored in the other.
        /// </summary>
        private decimal Coverage(long total, int count)
        {
            if (total == 0 || count == 0)
            {
                return 0M;
            }

            decimal percent = Math.Round(100 / (decimal)total * count, 2, MidpointRounding.AwayFromZero);
            if (percent < 0.01m)
            {
                percent = Math.Round(100 / (decimal)total * count, 3, MidpointRounding.AwayFromZero);
            }
            if (percent < 0.001m)
            {
                percent = Math.Round(100 / (decimal)total * count, 4, MidpointRounding.AwayFromZero);
            }
            if (percent < 0.0001m)
            {
                percent = Math.Round(100 / (decimal)total * count, 5, MidpointRounding.AwayFromZero);
            }
            return percent;
        }
    }
}
