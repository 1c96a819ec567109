/*
 * Fills the hreflang and international counters of the shared _statistics object, and does so only
 * when _configuration enables international analysis. Two scalar queries first count hosts and
 * distinct hreflang values. The method then reads UrlResource in Id windows of 50000 and tallies
 * each crawled row's hreflang flags into the counters. These counters are only added to and never
 * reset here, so they build on whatever values _statistics already holds. The field
 * _urlsWithAmpHash is the one piece of shared state this method resets.
 */
using System.Data;
using System.Dynamic;
using Dapper;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region INTERNATIONAL =============================================================
        /// <summary>
        /// Called with an open connection that stays open for every query below; it returns at once
        /// when international analysis is off, leaving all hreflang counters untouched.
        /// </summary>
        private void International(IDbConnection connection)
        {
            if (!_configuration.InternationalAnalysis) return;

            // The inner query yields one row per distinct Host that has a non-null Hreflang, so
            // the outer COUNT(0) gives the number of such hosts rather than the number of URLs.
            _statistics.HreflangHosts = connection.ExecuteScalarSafeTimed<int>(
                "SELECT COUNT(0) FROM (SELECT COUNT(Host) FROM UrlResource WHERE UrlType IN (0,1) AND Hreflang IS NOT NULL GROUP BY Host)");

            // Counts distinct hreflang values in the same way as above, but leaves out empty
            // strings and the 'Multiple' marker, which is not a real language code.
            _statistics.UniqueHreflangAnnotations = connection.ExecuteScalarSafeTimed<int>(
                "SELECT COUNT(0) FROM (SELECT COUNT(Hreflang) FROM UrlResource WHERE UrlType IN (0,1) AND Hreflang IS NOT NULL AND Hreflang <> '' AND Hreflang <> 'Multiple' GROUP BY Hreflang)");

            #region [LOOP - Internal HTML && CrawlStatus == 1]
            // Width of each Id window; the ranges are half-open, so with MIN(Id)=1 the first
            // window reads Ids 1 to 50000.
            var MAX = 50000;
            // MIN and MAX cover every UrlType 0/1 row, crawled or not, so a window inside this
            // range can still come back empty after the batch query's narrower filters.
            var MAXURL = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,1)");
            var MINURL = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,1)");

            var MINTO = MINURL + MAX;
            // Resets the shared counter field before the batch pass.
            _urlsWithAmpHash = 0;
            while (true)
            {
                // Only the listed columns are selected, so any other UrlResource property keeps
                // its default value on the mapped items. CrawlStatus = 1 and ContentType = 1
                // narrow the rows further than the MIN/MAX bounds do.
                var sql = @"SELECT 
                                                                CanonicalStatus,
                                                                ContainsDuplicateIncomingHreflangAnnotations,
                                                                ContainsDuplicateOutgoingHreflangAnnotations,
                                                                ContainsDuplicateOutgoingHreflangUrls,
                                                                ContainsRelativeHreflangUrls,
                                                                ContainsUnsupportedHreflangTags,
                                                                ContentType,
                                                                HasCanonicalOutgoingHreflang,
                                                                HasDisallowedOutgoingHreflang,
                                                                HasIncomingOrOutgoingHreflang,
                                                                HasNoindexedOutgoingHreflang,
                                                                Hreflang,
                                                                HreflangAndHtmlLanguageMismatch,
                                                                HreflangFoundInHttpHeader,
                                                                HreflangFoundInPage,
                                                                HreflangFoundInSitemap,
                                                                HreflangReciprocalStatus,
                                                                IndexableStatus,
                                                                InvalidIncomingHreflangCount,
                                                                InvalidLanguage,
                                                                InvalidOutgoingHreflangCount,
                                                                IsDefaultHreflang,
                                                                IsLanguageMissing,
                                                                Language,
                                                                MultipleIncomingHreflangAnnotationTypes,
                                                                OutgoingBrokenHreflangCount,
                                                                OutgoingHreflangCount,
                                                                OutgoingRedirectHreflangCount,
                                                                SelfReferenceHreflangIncluded,
                                                                UrlType
                                                                FROM UrlResource WHERE Id >= @MinId AND Id < @MaxId AND UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1";
                // Both bounds are passed as parameters; Id >= @MinId AND Id < @MaxId means
                // adjacent windows never overlap or skip an Id.
                var outputitem = connection.Query<UrlResource>(sql, new { MinId = MINURL, MaxId = MINTO });
                // The window moves forward before the emptiness check, so the check below compares
                // the next window's start with MAXURL.
                MINURL = MINTO;
                MINTO = MINURL + MAX;

                // Only an empty window can end the loop, so a non-empty window is always followed
                // by at least one more query. With MIN=1 and MAX=120000, the windows start at 1,
                // 50001 and 100001; the window at 150001 comes back empty, and since the next
                // start of 200001 is not below 120000, the loop breaks.
                if (!outputitem.HasItems())
                {
                    // An empty window that is still inside the Id range can be a gap left by the
                    // filters, so the scan carries on instead of stopping early.
                    if (MINURL < MAXURL)
                        continue;
                    else
                        break;
                }
                foreach (var item in outputitem)
                {
                    // External hreflang rows are counted here whatever their indexability, before
                    // the filter below.
                    if (item.UrlType == UrlType.ExternalHreflang)
                        _statistics.ExternalHreflangUrls++;

                    // Internal URLs that carry hreflang but are not indexable are counted under
                    // their reason. Each case's continue jumps to the next item of the foreach, so
                    // these URLs never reach the indexable tallies.
                    if (item.UrlType == UrlType.Internal && item.Hreflang.IsNotNullOrEmpty())
                    {
                        switch (item.IndexableStatus)
                        {
                            case IndexableStatus.Disallowed:
                                _statistics.DisallowedUrlsWithHreflangAnnotations++;
                                continue;
                            case IndexableStatus.Noindex:
                            case IndexableStatus.NoindexNofollow:
                                _statistics.NoindexedUrlsWithHreflangAnnotations++;
                                continue;
                            case IndexableStatus.Canonicalized:
                            case IndexableStatus.CanonicalizedNofollow:
                                _statistics.CanonicalizedUrlsWithHreflangAnnotations++;
                                continue;
                            // A URL that is both canonicalized and noindexed is counted in both
                            // buckets, so the two totals can overlap.
                            case IndexableStatus.CanonicalizedNoindex:
                            case IndexableStatus.CanonicalizedNoindexNofollow:
                                _statistics.NoindexedUrlsWithHreflangAnnotations++;
                                _statistics.CanonicalizedUrlsWithHreflangAnnotations++;
                                continue;
                        }
                    }

                    // && binds tighter than ||, so this reads as (Internal and Indexable) or
                    // (ExternalHreflang and status ExternalHreflang).
                    if (item.UrlType == UrlType.Internal && item.IndexableStatus == IndexableStatus.Indexable || item.UrlType == UrlType.ExternalHreflang && item.IndexableStatus == IndexableStatus.ExternalHreflang)
                    {
                        #region [Indexable Internal IndexableStatus == Indexable#2]
                        _statistics.PossibleHreflangUrls++;
                        // These flags are compared with == true, so a null value counts the same
                        // as false and adds nothing.
                        if (item.IsLanguageMissing == true)
                            _statistics.UrlsMissingHtmlLang++;

                        if (item.InvalidLanguage == true)
                            _statistics.UrlsWithInvalidHtmlLang++;

                        if (item.HreflangFoundInPage == true)
                            _statistics.UrlsWithHtmlHreflangAnnotations++;

                        if (item.IsDefaultHreflang == true)
                            _statistics.UrlsXDefaultHreflangAnnotations++;

                        // The detailed checks apply only to URLs with a hreflang value; indexable
                        // URLs without one fall to the else and are counted as missing
                        // annotations.
                        if (item.Hreflang.IsNotNullOrEmpty())
                        {
                            if (item.CanonicalStatus == CanonicalStatus.Missing)
                                _statistics.HreflangUrlMissingCanonical++;

                            // This increments for exactly the URLs already counted by the
                            // x-default check above that also have a hreflang value, so it is
                            // always a subset of that total.
                            if (item.IsDefaultHreflang == true)
                                _statistics.MixedXDefaultAndHreflang++;

                            if (item.HasDisallowedOutgoingHreflang == true)
                                _statistics.HasDisallowedOutgoingHreflang++;

                            if (item.HasCanonicalOutgoingHreflang == true)
                                _statistics.HasCanonicalOutgoingHreflang++;

                            if (item.HasNoindexedOutgoingHreflang == true)
                                _statistics.HasNoindexedOutgoingHreflang++;

                            // A URL with no outgoing annotations is not counted as missing a
                            // self-reference, and a null SelfReferenceHreflangIncluded is not
                            // counted either.
                            if (item.SelfReferenceHreflangIncluded == false && item.OutgoingHreflangCount > 0)
                                _statistics.MissingSelfReferenceHreflangAnnotations++;

                            if (item.OutgoingBrokenHreflangCount > 0)
                                _statistics.OutgoingBrokenHreflangUrls++;

                            if (item.OutgoingRedirectHreflangCount > 0)
                                _statistics.OutgoingRedirectHreflangUrls++;

                            if (item.ContainsRelativeHreflangUrls == true)
                                _statistics.UrlsWithRelativeHreflangUrls++;

                            if (item.ContainsDuplicateIncomingHreflangAnnotations == true)
                                _statistics.UrlsWithDuplicateIncomingHreflangAnnotations++;

                            if (item.ContainsDuplicateOutgoingHreflangAnnotations == true)
                                _statistics.UrlsWithDuplicateOutgoingHreflangAnnotations++;

                            if (item.ContainsDuplicateOutgoingHreflangUrls == true)
                                _statistics.ContainsDuplicateOutgoingHreflangUrls++;

                            if (item.InvalidIncomingHreflangCount > 0)
                                _statistics.InvalidIncomingHreflangAnnotations++;

                            if (item.InvalidOutgoingHreflangCount > 0)
                                _statistics.InvalidOutgoingHreflangAnnotations++;

                            // Partial reciprocation is counted the same as none at all.
                            if (item.HreflangReciprocalStatus == HreflangReciprocalStatus.Missing ||
                                item.HreflangReciprocalStatus == HreflangReciprocalStatus.SomeReciprocate)
                                _statistics.MissingReciprocalHreflangAnnotations++;

                            if (item.HreflangAndHtmlLanguageMismatch == true)
                                _statistics.UrlsWithHreflangHtmlLanguageMismatchs++;

                            if (item.Language.IsNullOrEmpty())
                                _statistics.UrlsWithHreflangMissingHtmlLanguage++;

                            if (item.MultipleIncomingHreflangAnnotationTypes == true)
                                _statistics.UrlsWithMultipleHreflangTypes++;

                            // 'Multiple' is the marker value for a URL with several
                            // self-referencing hreflang values, the same value that
                            // UniqueHreflangAnnotations leaves out.
                            if (item.Hreflang == "Multiple")
                                _statistics.UrlHasMultipleSelfReferencesHreflangAnnotations++;

                            if (item.HreflangFoundInHttpHeader == true)
                                _statistics.UrlsWithHttpHeaderHreflangAnnotations++;

                            if (item.HreflangFoundInSitemap == true)
                                _statistics.UrlsWithHttpXmlSitemapHreflangAnnotations++;

                            if (item.ContainsUnsupportedHreflangTags == true)
                                _statistics.UrlsContainingUnsupportedHreflangTags++;

                            // UrlsWithHreflangAnnotations depends on this flag and not on Hreflang
                            // being non-empty, so it can be lower than the number of URLs that
                            // pass the check above.
                            if (item.HasIncomingOrOutgoingHreflang == true)
                                _statistics.UrlsWithHreflangAnnotations++;
                        }
                        else
                            _statistics.UrlsMissingHreflangAnnotations++;
                        #endregion
                    }
                }
               
            }
            #endregion
        }
        #endregion
    }
}
