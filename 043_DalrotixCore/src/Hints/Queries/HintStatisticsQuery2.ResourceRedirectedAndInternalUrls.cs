/*
 * Counts audit hint statistics from the UrlResource table into the shared _statistics object, in
 * three passes: rows with UrlType 3 or 4, rows with CrawlStatus 2, and rows with UrlType 0. Each
 * pass first stores a COUNT of its matching rows in a _statistics total and returns early when
 * that count is zero. It then reads the MIN and MAX Id of those rows and walks that range in
 * half-open windows of 50,000 Ids. Each window is queried through Dapper for only the columns the
 * pass needs, and counters are updated row by row. The totals are assigned, but every other
 * counter is incremented, so running a pass twice adds its tallies twice.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Data;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region Resources



        /// <summary>
        /// Collect stats based on resource URLs
        /// </summary>
        /// <param name="connection"></param>
        private void ResourceUrls(IDbConnection connection)
        {
            // This can get REALLY big, so be into the task of running this in batches of 50,000

            var urlStatisticsFields = @"SELECT 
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
                                                                FROM UrlResource WHERE  Id >= {0} AND Id < {1} AND UrlType IN (3,4)";

            // The total is assigned here, while the per-type counters below use ++, so they add to
            // whatever values _statistics already holds.
            _statistics.ResourceUrls = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (3,4)");
            if (_statistics.ResourceUrls == 0)
            {
                return;
            }

            // This is 50,000 Ids per window, not 50,000 rows. Gaps in Ids, or rows that fail the
            // UrlType filter, make a window return fewer rows.
            var batchsize = 50_000; // batch size
            // The MIN and MAX of matching Ids bound the walk, so windows start at the first
            // matching row instead of at Id 0.
            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (3,4)");
            var fromId = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (3,4)");     // Wasn't sure if these could start at 0 so this may not be required

            // Windows are half-open: with fromId 1 the first query reads Ids 1 to 50,000, and the
            // next window starts at 50,001.
            var toId = fromId + batchsize;

            // The loop ends only when a window comes back empty and its upper bound is not below
            // maxId. For example, with MIN 1 and MAX 120,000, the windows [1,50001),
            // [50001,100001) and [100001,150001) hold rows. Then [150001,200001) is empty, and
            // because 200001 is not below 120,000 the loop breaks.
            while (true)
            {
                // The bounds are copied before fromId and toId advance, so the query and the exit
                // test both refer to the window being read now.
                var localFromId = fromId;
                var localToId = toId;

                // string.Format puts the two integer bounds into {0} and {1}. Dapper maps only the
                // listed columns, so any UrlResource member not in the SELECT keeps the value a
                // new UrlResource has.
                var spiders = connection.Query<UrlResource>(string.Format(urlStatisticsFields, localFromId, localToId));

                // The window advances before the empty check, so a continue moves on to the next
                // window instead of querying this one again.
                fromId = toId;
                toId = fromId + batchsize;

                if (!spiders.HasItems())
                {
                    // An empty window whose upper bound is still below maxId, as from a gap in
                    // Ids, is skipped; otherwise the walk stops.
                    if (localToId < maxId) continue; else break;
                }

                foreach (var spider in spiders)
                {
                    // JavaScript and CSS rows each add to a type total, to an internal or external
                    // split, and to a duplicate count. Images add only to the total and the split.
                    // Fonts and all other types add nothing here. Any UrlType other than
                    // InternalResource goes to the external side.
                    switch (spider.ContentType)
                    {
                        case ContentType.Javascript:
                            _statistics.ResourceJavaScriptUrls++;
                            if (spider.UrlType == UrlType.InternalResource)
                            {
                                _statistics.InternalJavaScriptUrls++;
                            }
                            else
                            {
                                _statistics.ExternalJavaScriptUrls++;
                            }
                            // A DuplicateJsResource value above zero counts as a duplicate; 0 does
                            // not.
                            if (spider.DuplicateJsResource > 0)
                            {
                                _statistics.DuplicateJsResources++;
                            }

                            break;
                        case ContentType.CSS:
                            _statistics.ResourceCssUrls++;
                            if (spider.UrlType == UrlType.InternalResource)
                            {
                                _statistics.InternalCssUrls++;
                            }
                            else
                            {
                                _statistics.ExternalCssUrls++;
                            }
                            // The CSS duplicate test reads its own column, DuplicateCssResource,
                            // not the JavaScript one.
                            if (spider.DuplicateCssResource > 0)
                            {
                                _statistics.DuplicateCssResources++;
                            }

                            break;
                        case ContentType.Image:
                            _statistics.ResourceImagesUrls++;
                            if (spider.UrlType == UrlType.InternalResource)
                            {
                                _statistics.InternalImagesUrls++;
                            }
                            else
                            {
                                _statistics.ExternalImagesUrls++;
                            }

                            break;
                        case ContentType.Font:
                            break;
                        default:
                            break;
                    }

                    // cache stats for ext + internal
                    if (spider.UrlType == UrlType.InternalResource &&
                        (spider.ContentType == ContentType.Javascript ||
                        spider.ContentType == ContentType.CSS ||
                        spider.ContentType == ContentType.Image ||
                        spider.ContentType == ContentType.AnimatedImage ||
                        spider.ContentType == ContentType.Font))
                    {
                        // This counts internal rows of the JavaScript, CSS, image, animated image
                        // and font types, which is the same set the cache-header block below
                        // tests.
                        _statistics.CacheResourceUrls++;
                    }

                    // cache not set or cache set but < 1 hour
                    if (spider.UrlType == UrlType.InternalResource &&
                        (spider.ContentType == ContentType.Javascript ||
                        spider.ContentType == ContentType.CSS ||
                        spider.ContentType == ContentType.Image ||
                        spider.ContentType == ContentType.AnimatedImage ||
                        spider.ContentType == ContentType.Font))
                    {
                        // Comparing a null Expires with < gives false, so the explicit null test
                        // is what lets a missing value count. For example, 1800 or null counts as
                        // not setting cache headers.
                        if (spider.Expires == null || spider.Expires < 3600)
                        {
                            _statistics.ResourcesNotSettingCacheHeaders++;
                        }
                        // The second band runs between one hour and 2592000 seconds (30 days):
                        // 86400 counts here. A value of 2592000 or more counts in neither band,
                        // and neither test accepts exactly 3600.
                        if (spider.Expires > 3600 && spider.Expires < 2592000)
                        {
                            _statistics.ResourcesDoNotSpecifyLongCacheHeaders++;
                        }
                    }

                    // NotFound, Error, Forbidden and Timeout also add to
                    // ResourceNotSuccessfulUrls, so in this pass that counter equals the sum of
                    // those four. Disallowed keeps only its own counter. Redirect has no case here
                    // and is counted just below.
                    switch (spider.CrawlStatus)
                    {
                        case CrawlStatus.Success:
                            _statistics.ResourceSuccessfulUrls++;
                            break;
                        case CrawlStatus.NotFound:
                            _statistics.ResourceNotFoundUrls++;
                            _statistics.ResourceNotSuccessfulUrls++;
                            break;
                        case CrawlStatus.Error:
                            _statistics.ResourceErrorUrls++;
                            _statistics.ResourceNotSuccessfulUrls++;
                            break;
                        case CrawlStatus.Forbidden:
                            _statistics.ResourceForbiddenUrls++;
                            _statistics.ResourceNotSuccessfulUrls++;
                            break;
                        case CrawlStatus.Timeout:
                            _statistics.ResourceTimedOutUrls++;
                            _statistics.ResourceNotSuccessfulUrls++;
                            break;
                        case CrawlStatus.Disallowed:
                            _statistics.ResourceDisallowedUrls++;
                            break;
                        default:
                            break;
                    }

                    // Redirecting resources go to PageResourceRedirects, apart from the success
                    // and failure tallies above.
                    if (spider.CrawlStatus == CrawlStatus.Redirect)
                    {
                        _statistics.PageResourceRedirects++;
                    }

                    // Only internal rows are checked. Any CacheControl containing "private", in
                    // any letter case, counts, such as "Private, max-age=600". Null or empty
                    // values skip the search.
                    if (
                        spider.UrlType == UrlType.InternalResource &&
                        !String.IsNullOrEmpty(spider.CacheControl) &&
                        spider.CacheControl.IndexOf("private", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        _statistics.StaticContentResourcesCacheControlPrivateHeaders++;
                    }


                    // Unlike the check above, this applies to every row in the pass whatever its
                    // UrlType. A value such as "Close" matches, because the search ignores letter
                    // case.
                    if (!String.IsNullOrEmpty(spider.Connection) &&
                        spider.Connection.IndexOf("close", StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        _statistics.ResourcesConnectionClosed++;
                    }

                    // The minification, plugin and image checks use only rows whose CrawlStatus is
                    // Success. A failed fetch adds nothing to them even if its flags are set.
                    if (spider.CrawlStatus == CrawlStatus.Success)
                    {
                        switch (spider.ContentType)
                        {
                            case ContentType.Javascript:
                                // Only a row whose IsMinified compares equal to false is counted
                                // as needing minification.
                                if (spider.IsMinified == false)
                                {
                                    _statistics.MinifyJavaScript++;
                                }
                                break;
                            case ContentType.CSS:
                                if (spider.IsMinified == false)
                                {
                                    _statistics.MinifyCss++;
                                }
                                break;
                            case ContentType.Plugin:
                                // A Plugin row is counted only when IsPlugin is also true.
                                if (spider.IsPlugin == true)
                                {
                                    _statistics.UnsupportedBrowserPlugins++;
                                }
                                break;
                            case ContentType.Image:
                                // UnoptimizedImages and ImageSizeTooBig both rise on the same
                                // ImageNotOptimised test, so in this pass they always move
                                // together.
                                if (spider.ImageNotOptimised == true)
                                {
                                    _statistics.UnoptimizedImages++;
                                }
                                // Page contains images larger than the display size
                                if (spider.ImageNotOptimised == true)
                                {
                                    _statistics.ImageSizeTooBig++;
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    // The stylesheet size check ignores crawl status and UrlType. FileByteSize is
                    // compared with the decimal 14.5, so a value of 15 counts and 14 does not.
                    if (spider.ContentType == ContentType.CSS)
                    {
                        if (spider.FileByteSize > 14.5M)
                        {
                            _statistics.LargeStyleSheet++;
                        }
                    }
                }
            }
        }


        #endregion

        #region Redirected URLs

        /// <summary>
        /// Collect stats based on redirected URLs
        /// </summary>
        /// <param name="connection"></param>
        private void RedirectedUrls(IDbConnection connection)
        {
            // This can get REALLY big, so be into the task of running this in batches of 50,000



            var urlStatisticsFields = @"SELECT 
                                                                ContentType,
                                                                RedirectPingPong,
                                                                RedirectStatus,
                                                                RedirectType,
                                                                RedirectUrlStatusCode,
                                                                RedirectTrailingSlashMistmatch,
                                                                RedirectCaseNormalisation,
                                                                UrlType
                                                                FROM UrlResource WHERE  Id >= {0} AND Id < {1} AND CrawlStatus = 2";

            // This assigns the total for CrawlStatus 2 rows and returns on zero. The batching
            // below works exactly like ResourceUrls: MIN/MAX bounds, 50,000-Id half-open windows,
            // and an exit on an empty window at or past maxId.
            _statistics.CrawledRedirectedUrls = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = 2");
            if (_statistics.CrawledRedirectedUrls == 0)
            {
                return;
            }

            var batchsize = 50_000; // batch size
            // The MIN and MAX here use the CrawlStatus 2 filter, so the Id range differs from the
            // resource pass.
            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE CrawlStatus = 2");
            var fromId = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE CrawlStatus = 2");     // Wasn't sure if these could start at 0 so this may not be required

            var toId = fromId + batchsize;

            while (true)
            {
                var localFromId = fromId;
                var localToId = toId;

                // Only the eight listed columns are mapped. CrawlStatus itself is not selected,
                // because the WHERE clause already limits rows to CrawlStatus 2.
                var spiders = connection.Query<UrlResource>(string.Format(urlStatisticsFields, localFromId, localToId));

                fromId = toId;
                toId = fromId + batchsize;

                if (!spiders.HasItems())
                {
                    if (localToId < maxId) continue; else break;
                }

                // Each row enters at most one of three branches, chosen by UrlType: the external
                // page types, the two resource types, or Internal. Any other UrlType adds nothing.
                // The trailing-slash and case-normalisation counters are shared by the resource
                // and internal branches.
                foreach (var spider in spiders)
                {
                    // TOTAL REDIRECT STATS - START
                    if (
                        spider.UrlType == UrlType.External ||
                        spider.UrlType == UrlType.ExternalAmp ||
                        spider.UrlType == UrlType.ExternalHreflang)
                    {
                        // Every external row counts as redirected. Loop and HostChanged are tested
                        // as if/else-if, so each row adds to at most one of them.
                        _statistics.ExternalRedirectedUrls++;
                        if (spider.RedirectStatus == RedirectStatus.RedirectLoop || spider.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            _statistics.ExternalRedirectLoopUrls++;
                        }
                        else if (spider.RedirectStatus == RedirectStatus.HostChanged)
                        {
                            _statistics.ExternalRedirectHostChangedUrls++;
                        }


                        // A target status above 399 is an HTTP 4xx or 5xx response: 404 and 500
                        // count, 301 does not.
                        if (spider.RedirectUrlStatusCode > 399)
                        {
                            _statistics.ExternalBrokenRedirectUrls++;
                        }
                        continue;
                    }
                    else if (spider.UrlType == UrlType.ExternalResource || spider.UrlType == UrlType.InternalResource)
                    {
                        // Resource rows, internal or external, test loop, broken target,
                        // ping-pong, trailing-slash and case-normalisation on their own, so one
                        // row can raise several counters. HostChanged is never counted for them.
                        _statistics.ResourceRedirectedUrls++;
                        if (spider.RedirectStatus == RedirectStatus.RedirectLoop || spider.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            _statistics.ResourceRedirectLoopUrls++;
                        }

                        if (spider.RedirectUrlStatusCode > 399)
                        {
                            _statistics.ResourceBrokenRedirectUrls++;
                        }

                        // This adds only when RedirectPingPong is true.
                        if (spider.RedirectPingPong == true)
                        {
                            _statistics.ResourceRedirectPingPongUrls++;
                        }


                        // This feeds the same counter as the internal branch, so its total mixes
                        // resource and internal rows.
                        if (spider.RedirectTrailingSlashMistmatch == true)
                        {
                            _statistics.RedirectTrailingSlashMistmatch++;
                        }


                        if (spider.RedirectCaseNormalisation == true)
                        {
                            _statistics.RedirectCaseNormalisation++;
                        }
                        continue;
                    }
                    else if (spider.UrlType == UrlType.Internal)
                    {
                        // We have to use !RedirectStatus.None, because RedirectStatus.Unknown obviously implies that they redirected!
                        if (spider.RedirectStatus != RedirectStatus.None)
                        {
                            // Only the redirected total and the broken-target count sit behind the
                            // None test. The loop, meta-refresh, ping-pong and flag counters below
                            // run for every Internal row in this pass.
                            _statistics.InternalRedirectedUrls++;

                            // The broken-target test uses the same above-399 rule as the other
                            // branches.
                            if (spider.RedirectUrlStatusCode > 399)
                            {
                                _statistics.InternalBrokenRedirectUrls++;
                            }
                        }

                        if (spider.RedirectStatus == RedirectStatus.RedirectLoop || spider.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            _statistics.InternalRedirectLoopUrls++;
                        }

                        // RedirectType is read only in this branch, so meta-refresh redirects are
                        // counted for Internal rows alone.
                        if (spider.RedirectType == RedirectType.MetaTagRefresh)
                        {
                            _statistics.MetaRefreshRedirectUrls++;
                        }

                        // Internal ping-pong has its own counter, separate from the resource one.
                        if (spider.RedirectPingPong == true)
                        {
                            _statistics.InternalRedirectPingPongUrls++;
                        }


                        if (spider.RedirectTrailingSlashMistmatch == true)
                        {
                            _statistics.RedirectTrailingSlashMistmatch++;
                        }


                        // Case normalisation adds to the counter the resource branch also uses.
                        if (spider.RedirectCaseNormalisation == true)
                        {
                            _statistics.RedirectCaseNormalisation++;
                        }

                        continue;
                    }
                }
            }
        }

        #endregion

        #region Internal URLs




        /// <summary>
        /// Collect stats based on internal URLs
        /// </summary>
        /// <param name="connection"></param>
        private void InternalUrls(IDbConnection connection)
        {
            // This can get REALLY big, so be into the task of running this in batches of 50,000

            var urlStatisticsFields = @"SELECT 
                                                                AnchorsPointToNoHttpProtocol,
                                                                AnchorsWithEmptyHref,
                                                                AnchorsWithLeadingOrTrailingWhitespaceCharacters,
                                                                AnchorsWithLocalFile,
                                                                AnchorsWithLocalHost,
                                                                AnchorsWithMalformedHref,
                                                                AnchorsWithNonDescriptiveText,
                                                                AnchorsWithNoText,
                                                                AnchorsWithUrlInOnclickAttribute,
                                                                AnchorsWithUsernameAndPasswordInUrl,
                                                                CdnScriptsWithoutIntegrity,
                                                                CdnStylesheetsWithoutIntegrity,
                                                                ContainsFormHttpsToHttp,
                                                                ContainsPasswordFieldOnHttp,
                                                                ContentType,
                                                                CrawlStatus,
                                                                FollowInlinksWithNonDescriptiveText,
                                                                FoundInCrawl,
                                                                FoundInMulitpleSitemaps,
                                                                FoundInSitemap,
                                                                HasContentSecurityPolicy,
                                                                ImageAnchorsWithNoAltText,
                                                                IncomingLinksAreMixOfFollowAndNofollow,
                                                                IndexableStatus,
                                                                InternalFollowedInlinkUrlCount,
                                                                InternalFollowInlinkCount,
                                                                InternalInlinkCount,
                                                                InternalInlinkUrlCount,
                                                                InternalNofollowInlinkCount,
                                                                IsOrphaned,
                                                                LeaksServerInformation,
                                                                LinksToCanonicalizedUrls,
                                                                LinksToDisallowedUrls,
                                                                LinksToMixedProtocol,
                                                                LinksToNoindexAndNofollowUrls,
                                                                LinksToRedirectingUrls,
                                                                OutgoingLinkCount,
                                                                Protocol,
                                                                ProtocolRelativeResources,
                                                                QueryStringContainRepetitiveParameters,
                                                                QueryStringContainsPaginatedParameters,
                                                                QueryStringContainsQuestionMark,
                                                                QueryStringContainsSearchParameters,
                                                                QueryStringContainsSortedParameters,
                                                                QueryStringExceedsThreeKeys,
                                                                RedirectPingPong,
                                                                RedirectStatus,
                                                                RedirectType,
                                                                RedirectUrlStatusCode,
                                                                ReferrerPolicy,
                                                                StrictTransportSecurity,
                                                                UnsecuredResourceCount,
                                                                UrlContainNonAsciiCharacters,
                                                                UrlContainNonLowerCaseCharacters,
                                                                UrlContainSpaceCharacters,
                                                                UrlPathContainDoubleSlash,
                                                                UrlPathContainRepetitiveElements,
                                                                UrlSource,
                                                                VulnerableLinks,
                                                                XContentTypeOptions,
                                                                XFrameOptions,
                                                                XssProtection
                                                                FROM UrlResource 
                                                                WHERE Id >= {0} AND Id < {1} AND UrlType = 0";

            // This stores the count of UrlType 0 rows and returns early when it is zero. The
            // batching below matches the two passes above.
            _statistics.InternalUrls = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0");
            if (_statistics.InternalUrls == 0)
            {
                return;
            }

            var batchsize = 50_000; // batch size
            // The MIN and MAX Ids come from UrlType 0 rows only, which sets the window range for
            // this pass.
            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0");
            var fromId = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0");     // Wasn't sure if these could start at 0 so this may not be required

            var toId = fromId + batchsize;

            while (true)
            {
                var localFromId = fromId;
                var localToId = toId;

                // The wide column list is what the four Collect helpers below receive. Any
                // UrlResource member they read that is not in this SELECT keeps the value a new
                // UrlResource has.
                var spiders = connection.Query<UrlResource>(string.Format(urlStatisticsFields, localFromId, localToId));

                fromId = toId;
                toId = fromId + batchsize;

                if (!spiders.HasItems())
                {
                    if (localToId < maxId) continue; else break;
                }

                foreach (var spider in spiders)
                {
                    // Each row is passed to the four helpers in this fixed order, once per row,
                    // before the next row is read.
                    CollectLinkUrlData(spider);
                    CollectInternalUrlData(spider);
                    CollectionSitemapUrlData(spider);
                    CollectSecurityUrlData(spider);
                }
            }
        }


        #endregion
    }
}
