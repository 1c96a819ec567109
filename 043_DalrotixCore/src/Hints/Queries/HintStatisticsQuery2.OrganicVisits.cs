/*
 * Computes the organic-traffic part of the hint statistics by running a series of scalar COUNT and
 * SUM queries against the UrlResource table on one open connection, storing each result in the
 * shared _statistics object. Most buckets follow the same path: count the matching rows, pass a
 * base count from _statistics and that count to Coverage, then split the count into indexable and
 * not-indexable parts. The base counts InternalHtmlUrls, IndexableHtmlUrls and
 * NonIndexableHtmlUrls are only read here, so they must already be stored in _statistics before
 * TotalOrganicVisits runs. The Search Console device buckets and the analytics buckets run only
 * when the matching flags in _configuration are set.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries
{
    using Dapper = Dalrotix.Core.Data.Dapper;

    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region Organic visits

        /// <summary>
        /// Runs every query in order on the caller's connection; nothing here opens or closes it,
        /// and each ExecuteScalarSafeTimed call reads one scalar. Results go straight into
        /// _statistics fields, so later steps can reuse earlier ones, as the not-indexable splits
        /// do by subtraction.
        /// </summary>
        private void TotalOrganicVisits(IDbConnection connection)
        {
            // Sums OrganicVisits rather than counting rows, so one URL with 300 visits adds 300 to
            // the total. In SQL, a SUM over no matching rows, or over only NULL values, yields
            // NULL; which int that becomes is decided inside ExecuteScalarSafeTimed.
            _statistics.TotalOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT SUM(OrganicVisits) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1",
                new { });

            // The per-device sums use the same row filter as the total but read MobileClicks,
            // DesktopClicks and TabletClicks instead of OrganicVisits, so their sum need not equal
            // TotalOrganicVisits. The > 0 condition leaves out rows whose clicks are zero, NULL or
            // negative.
            _statistics.TotalMobileOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT SUM(MobileClicks) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND MobileClicks > 0",
                new { CrawlStatus = CrawlStatus.NotFound });
            _statistics.TotalDesktopOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT SUM(DesktopClicks) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND DesktopClicks > 0",
                new { CrawlStatus = CrawlStatus.NotFound });
            _statistics.TotalTabletOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT SUM(TabletClicks) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND TabletClicks > 0",
                new { CrawlStatus = CrawlStatus.NotFound });

            // No organic visits
            _statistics.UrlsWithNoOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND (OrganicVisits = 0 OR OrganicVisits IS NULL)",
                new { CrawlStatus = CrawlStatus.NotFound });

            // The no-visits count treats a NULL OrganicVisits the same as 0, so pages that have no
            // traffic value at all land here too. Its coverage uses InternalHtmlUrls as the base,
            // passed as the first argument to Coverage.
            _statistics.UrlsWithNoOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoOrganicVisits);

            // The indexable split runs only when the bucket is non-empty; when the count is 0, the
            // split fields are not assigned here and keep whatever _statistics already held.
            if (_statistics.UrlsWithNoOrganicVisits > 0)
            {
                // If there are pages with no organic visits, then calculate indexability
                _statistics.UrlsWithNoOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND (OrganicVisits = 0 OR OrganicVisits IS NULL)",
                    new { CrawlStatus = CrawlStatus.NotFound });

                // The indexable query repeats the no-visits filter and adds IndexableStatus = 0,
                // so it counts a subset, and the difference is the rest. Example: 40 pages with no
                // visits, 25 of them with IndexableStatus = 0, gives 15 not indexable, and that 15
                // includes rows whose IndexableStatus is NULL or any non-zero value.
                _statistics.UrlsWithNoOrganicVisitsNotIndexable = _statistics.UrlsWithNoOrganicVisits - _statistics.UrlsWithNoOrganicVisitsIndexable;
                // Each half is measured against its own base: the indexable part against
                // IndexableHtmlUrls and the other part against NonIndexableHtmlUrls, not against
                // the internal total.
                _statistics.UrlsWithNoOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsIndexable);
                _statistics.UrlsWithNoOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsNotIndexable);
            }

            // Disallowed
            _statistics.DisallowedUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IndexableStatus = 1 AND OrganicVisits > 0",
                new { });
            // Disallowed URLs are matched on IndexableStatus = 1 with visits above 0. Unlike the
            // no-visits bucket, this query has no ContentType filter.
            _statistics.DisallowedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisits);
            // Here the split is fixed rather than queried: the indexable count is 0 and the whole
            // count is carried to the not-indexable side. The redirected, not-found, error,
            // noindexed, canonicalized and forbidden buckets below follow the same pattern for
            // their counts.
            _statistics.DisallowedUrlsWithOrganicVisitsIndexable = 0;
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable = _statistics.DisallowedUrlsWithOrganicVisits;
            _statistics.DisallowedUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            // The not-indexable coverage uses NonIndexableHtmlUrls as its base. So with 6
            // disallowed URLs that have visits, this is Coverage(NonIndexableHtmlUrls, 6), while
            // the headline coverage above is Coverage(InternalHtmlUrls, 6).
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable);

            // Redirected
            _statistics.RedirectedUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = @CrawlStatus AND OrganicVisits > 0",
                new { CrawlStatus = CrawlStatus.Redirect });
            // Redirected URLs are selected by CrawlStatus through the @CrawlStatus parameter,
            // bound to CrawlStatus.Redirect. The not-found and forbidden buckets reuse the same
            // query text; only the bound value differs.
            _statistics.RedirectedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisits);
            _statistics.RedirectedUrlsWithOrganicVisitsIndexable = 0;
            // With the fixed split, NotIndexable equals the headline count. For 4 redirected URLs
            // with visits, both fields hold 4 and the indexable coverage is 0.0M.
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable = _statistics.RedirectedUrlsWithOrganicVisits;
            _statistics.RedirectedUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable);

            // Not found
            _statistics.NotFoundUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = @CrawlStatus AND OrganicVisits > 0",
                new { CrawlStatus = CrawlStatus.NotFound });
            // Uses the same query text as the redirected bucket, bound to CrawlStatus.NotFound, so
            // the two buckets differ only in that value.
            _statistics.NotFoundUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisits);
            _statistics.NotFoundUrlsWithOrganicVisitsIndexable = 0;
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable = _statistics.NotFoundUrlsWithOrganicVisits;
            _statistics.NotFoundUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable);

            // Error
            _statistics.ErrorUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IndexableStatus = @IndexableStatus AND OrganicVisits > 0",
                new { IndexableStatus = IndexableStatus.Error });
            // The error bucket filters on IndexableStatus bound to IndexableStatus.Error rather
            // than on CrawlStatus, so it follows the indexability result stored for a URL, not its
            // crawl result.
            _statistics.ErrorUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.ErrorUrlsWithOrganicVisits);
            _statistics.ErrorUrlsWithOrganicVisitsIndexable = 0;
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexable = _statistics.ErrorUrlsWithOrganicVisits;
            _statistics.ErrorUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ErrorUrlsWithOrganicVisitsNotIndexable);

            // Noindexed
            IndexableStatus[] noIndexStatuses = {
                IndexableStatus.Noindex,
                IndexableStatus.NoindexNofollow,
                IndexableStatus.CanonicalizedNoindex,
                IndexableStatus.CanonicalizedNoindexNofollow
            };

            // The four noindex variants go in one array bound to IN @IndexableStatuses, so a URL
            // is counted once whichever of them it has. Two of the variants are canonicalized ones
            // that also appear in the canonicalized list below, so a URL with either of them is
            // counted in both buckets.
            _statistics.NoindexedUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IndexableStatus IN @IndexableStatuses AND OrganicVisits > 0",
                new { IndexableStatuses = noIndexStatuses });


            _statistics.NoindexedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisits);
            _statistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable = _statistics.NoindexedUrlsWithOrganicVisits;
            _statistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable);

            // Canonicalized options
            IndexableStatus[] canonicalizedStatuses = {
                IndexableStatus.Canonicalized,
                IndexableStatus.CanonicalizedNoindex,
                IndexableStatus.CanonicalizedNofollow,
                IndexableStatus.CanonicalizedNoindexNofollow
            };

            // Canonicalized URLs leave out rows whose UrlSource equals UriSource.AMP_HTML_Link,
            // even when their status is one of the four canonicalized values. This query also
            // keeps the ContentType = 1 filter, which the noindexed query above does not have.
            _statistics.CanonicalizedUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus IN @IndexableStatuses AND UrlSource <> @UrlSource AND OrganicVisits > 0",
                new { IndexableStatuses = canonicalizedStatuses, UrlSource = UriSource.AMP_HTML_Link });

            // As with the other fixed-split buckets, the headline coverage is taken against
            // InternalHtmlUrls and the not-indexable coverage against NonIndexableHtmlUrls.
            _statistics.CanonicalizedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisits);
            _statistics.CanonicalizedUrlsWithOrganicVisitsIndexable = 0;
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable = _statistics.CanonicalizedUrlsWithOrganicVisits;
            _statistics.CanonicalizedUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable);

            // Forbidden
            _statistics.ForbiddenUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = @CrawlStatus AND OrganicVisits > 0",
                new { CrawlStatus = CrawlStatus.Forbidden });
            // Forbidden uses the shared CrawlStatus query text bound to CrawlStatus.Forbidden,
            // with the same fixed split that follows.
            _statistics.ForbiddenUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisits);

            _statistics.ForbiddenUrlsWithOrganicVisitsIndexable = 0;
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable = _statistics.ForbiddenUrlsWithOrganicVisits;
            _statistics.ForbiddenUrlsWithOrganicVisitsIndexableCoverage = 0.0M;
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable);

            // Orphan
            _statistics.OrphanUrlsWithOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                connection,
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1",
                new { CrawlStatus = CrawlStatus.Forbidden });

            // Orphans are rows with IsOrphaned = 1, visits above 0 and a UrlSource greater than 0.
            // The query has no ContentType filter, but its coverage still uses InternalHtmlUrls as
            // the base.
            _statistics.OrphanUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanUrlsWithOrganicVisits);

            // Unlike the other guarded buckets, both halves of the orphan split are queried:
            // IndexableStatus = 0 for indexable and IndexableStatus > 0 for not indexable. A NULL
            // IndexableStatus matches neither comparison, so the halves can sum to less than the
            // total. For example, 10 orphans with 7 at status 0, 2 above 0 and 1 NULL give 7 and
            // 2.
            if (_statistics.OrphanUrlsWithOrganicVisits > 0)
            {
                _statistics.OrphanUrlsWithOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1 AND IndexableStatus = 0",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.OrphanUrlsWithOrganicVisitsNotIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1 AND IndexableStatus > 0",
                    new { CrawlStatus = CrawlStatus.NotFound });

                // Each half's coverage again uses the matching base count: IndexableHtmlUrls for
                // the indexable half and NonIndexableHtmlUrls for the other.
                _statistics.OrphanUrlsWithOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsIndexable);
                _statistics.OrphanUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsNotIndexable);
            }


            // Search Console
            if (_configuration.DoGoogleSearchConsoleAudit)
            {
                // Mobile/Desktop segmentation
                _statistics.UrlsWithOnlyMobileOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND MobileClicks > 0 AND (DesktopClicks IS NULL OR DesktopClicks = 0) AND (TabletClicks IS NULL OR TabletClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });

                // The only-mobile bucket needs MobileClicks above 0 while DesktopClicks and
                // TabletClicks are both NULL or 0. That makes the three only-device buckets
                // disjoint: a page with 5 mobile and 2 desktop clicks appears in none of them.
                // This whole block runs only when DoGoogleSearchConsoleAudit is set; otherwise
                // none of its fields are assigned here.
                _statistics.UrlsWithOnlyMobileOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisits);

                // The split queries run only for a non-empty bucket; at 0, the indexable and
                // not-indexable fields and their coverages are left as they were.
                if (_statistics.UrlsWithOnlyMobileOrganicVisits > 0)
                {
                    _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND MobileClicks > 0 AND (DesktopClicks IS NULL OR DesktopClicks = 0) AND (TabletClicks IS NULL OR TabletClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    // Subtraction works as in the no-visits bucket, because the indexable query is
                    // the same filter plus IndexableStatus = 0. For example, 12 only-mobile pages
                    // with 9 indexable leave 3 not indexable.
                    _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyMobileOrganicVisits - _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable;
                    _statistics.UrlsWithOnlyMobileOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable);

                }

                // Desktop-only mirrors the mobile-only rule with the device columns swapped:
                // DesktopClicks above 0, and mobile and tablet NULL or 0.
                _statistics.UrlsWithOnlyDesktopOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND DesktopClicks > 0 AND (MobileClicks IS NULL OR MobileClicks = 0) AND (TabletClicks IS NULL OR TabletClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.UrlsWithOnlyDesktopOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisits);

                if (_statistics.UrlsWithOnlyDesktopOrganicVisits > 0)
                {
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND DesktopClicks > 0 AND (MobileClicks IS NULL OR MobileClicks = 0) AND (TabletClicks IS NULL OR TabletClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyDesktopOrganicVisits - _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable;
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable);
                }

                // Tablet-only follows the same pattern, requiring TabletClicks above 0 with the
                // other two columns NULL or 0.
                _statistics.UrlsWithOnlyTabletOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND TabletClicks > 0 AND (MobileClicks IS NULL OR MobileClicks = 0) AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.UrlsWithOnlyTabletOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisits);

                if (_statistics.UrlsWithOnlyTabletOrganicVisits > 0)
                {
                    _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND TabletClicks > 0 AND (MobileClicks IS NULL OR MobileClicks = 0) AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyTabletOrganicVisits - _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable;
                    _statistics.UrlsWithOnlyTabletOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable);
                }

                // No visits on desktop/mobile
                _statistics.UrlsWithNoMobileOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND (MobileClicks IS NULL OR MobileClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });
                // The no-device buckets are not disjoint. A page with no clicks on any device, or
                // NULL in all three columns, is counted under mobile, desktop and tablet alike, so
                // these three counts cannot be added together.
                _statistics.UrlsWithNoMobileOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisits);

                if (_statistics.UrlsWithNoMobileOrganicVisits > 0)
                {
                    // If there are pages with no organic visits, then calculate indexability
                    _statistics.UrlsWithNoMobileOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND (MobileClicks IS NULL OR MobileClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    // As above, the not-indexable part is the no-mobile count minus its
                    // IndexableStatus = 0 subset; for example, 120 minus 90 gives 30.
                    _statistics.UrlsWithNoMobileOrganicVisitsNotIndexable = _statistics.UrlsWithNoMobileOrganicVisits - _statistics.UrlsWithNoMobileOrganicVisitsIndexable;
                    _statistics.UrlsWithNoMobileOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisitsIndexable);
                    _statistics.UrlsWithNoMobileOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisitsNotIndexable);
                }

                // Same steps as the no-mobile bucket, applied to DesktopClicks.
                _statistics.UrlsWithNoDesktopOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });
                _statistics.UrlsWithNoDesktopOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisits);

                if (_statistics.UrlsWithNoDesktopOrganicVisits > 0)
                {
                    // If there are pages with no organic visits, then calculate indexability
                    _statistics.UrlsWithNoDesktopOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexable = _statistics.UrlsWithNoDesktopOrganicVisits - _statistics.UrlsWithNoDesktopOrganicVisitsIndexable;
                    _statistics.UrlsWithNoDesktopOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisitsIndexable);
                    _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexable);
                }

                // Same steps again, applied to TabletClicks.
                _statistics.UrlsWithNoTabletOrganicVisits = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND (TabletClicks IS NULL OR TabletClicks = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });
                _statistics.UrlsWithNoTabletOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisits);

                if (_statistics.UrlsWithNoTabletOrganicVisits > 0)
                {
                    // If there are pages with no organic visits, then calculate indexability
                    _statistics.UrlsWithNoTabletOrganicVisitsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND (TabletClicks IS NULL OR TabletClicks = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    _statistics.UrlsWithNoTabletOrganicVisitsNotIndexable = _statistics.UrlsWithNoTabletOrganicVisits - _statistics.UrlsWithNoTabletOrganicVisitsIndexable;
                    _statistics.UrlsWithNoTabletOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisitsIndexable);
                    _statistics.UrlsWithNoTabletOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisitsNotIndexable);
                }
            }

            // Google Analytics
            if (_configuration.DoGoogleAnalyticsAudit)
            {
                // The analytics block runs only when DoGoogleAnalyticsAudit is set. A high bounce
                // rate here means a BounceRate of 80 or more, so a page at exactly 80 is included.
                // A NULL BounceRate fails the comparison in SQL, so pages with no value are not
                // counted.
                _statistics.UrlsWithHighBounceRate = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND BounceRate >= 80",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.UrlsWithHighBounceRateCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithHighBounceRate);

                // As with the device buckets, the indexable split is queried only when at least
                // one page has a high bounce rate.
                if (_statistics.UrlsWithHighBounceRate > 0)
                {
                    _statistics.UrlsWithHighBounceRateIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND BounceRate >= 80",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    _statistics.UrlsWithHighBounceRateNotIndexable = _statistics.UrlsWithHighBounceRate - _statistics.UrlsWithHighBounceRateIndexable;
                    _statistics.UrlsWithHighBounceRateIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithHighBounceRateIndexable);
                    _statistics.UrlsWithHighBounceRateNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithHighBounceRateNotIndexable);

                }
               
                // A low time on page means an AvgTimeOnPage of 10 or less, inclusive, so a value
                // of 0 counts. A NULL value fails the comparison and is left out; the click
                // columns, by contrast, fold NULL together with 0 explicitly.
                _statistics.UrlsWithLowAvgTimeOnPage = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND AvgTimeOnPage <= 10",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.UrlsWithLowAvgTimeOnPageCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPage);

                if (_statistics.UrlsWithLowAvgTimeOnPage > 0)
                {
                    _statistics.UrlsWithLowAvgTimeOnPageIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND AvgTimeOnPage <= 10",
                    new { CrawlStatus = CrawlStatus.NotFound });

                    // The not-indexable part is again the total minus its IndexableStatus = 0
                    // subset.
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexable = _statistics.UrlsWithLowAvgTimeOnPage - _statistics.UrlsWithLowAvgTimeOnPageIndexable;
                    _statistics.UrlsWithLowAvgTimeOnPageIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageIndexable);
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageNotIndexable);
                }

                // This bucket combines a traffic condition with a missing outcome: OrganicVisits
                // above 0 and GoalCompletionsAll NULL or 0. A page with 50 visits and 1 completion
                // is excluded, while one with 50 visits and NULL completions is included.
                _statistics.UrlsWithOrganicVisitsAndNoGoalConversions = Dapper.ExecuteScalarSafeTimed<int>(
                    connection,
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND OrganicVisits > 0 AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound });

                _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversions);

                if (_statistics.UrlsWithOrganicVisitsAndNoGoalConversions > 0)
                {
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable = Dapper.ExecuteScalarSafeTimed<int>(
                        connection,
                        "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND OrganicVisits > 0 AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0)",
                        new { CrawlStatus = CrawlStatus.NotFound });

                    // Not-indexable is the total minus its IndexableStatus = 0 subset, and each
                    // half gets coverage against its own base count.
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable = _statistics.UrlsWithOrganicVisitsAndNoGoalConversions - _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable;
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable);
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable);
                }
            }
        }
        #endregion
    }
}
