/*
 * Fills the organic-visit part of the shared _statistics object. It runs a series of scalar SQL
 * counts and sums over the UrlResource table through Dapper, awaiting each query in turn on the
 * caller's connection. Most metrics follow the same shape: a total, its coverage against
 * InternalHtmlUrls, and a split into indexable and non-indexable parts. Each part has its own
 * coverage against IndexableHtmlUrls or NonIndexableHtmlUrls. Status-based categories get a fixed
 * split with the whole count on the non-indexable side; other metrics query or subtract their
 * split, and skip it when the total is zero. Device-only and device-missing counts run only when
 * the Search Console audit flag is set, and bounce, time-on-page and goal counts only when the
 * Analytics audit flag is set.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Writes its results only into _statistics and returns nothing. It reads InternalHtmlUrls,
        /// IndexableHtmlUrls and NonIndexableHtmlUrls from _statistics without setting them, so
        /// those must already hold their totals when this runs; otherwise every coverage figure
        /// below uses whatever they held before. The first query sums OrganicVisits over rows with
        /// UrlType = 0 and ContentType = 1. A SQL SUM over no rows is NULL, which Dapper's
        /// ExecuteScalarAsync&lt;int&gt; turns into 0, so an empty table gives a total of 0 rather
        /// than an error.
        /// </summary>
        private async Task TotalOrganicVisits(IDbConnection connection)
        {

            // TOTAL ORGANIC VISITS
            _statistics.TotalOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT SUM(OrganicVisits) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 AND ContentType = 1")
                .ConfigureAwait(false);


            // MOBILE/DESKTOP/TABLET ORGANIC VISITS
            _statistics.TotalMobileOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT SUM(MobileClicks) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND ContentType = 1 " +
                "AND MobileClicks > 0",
                    new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);

            // Uses the same row filter as the mobile sum above. The DesktopClicks > 0 condition
            // keeps only positive values, and when no row matches, the NULL result becomes 0.
            _statistics.TotalDesktopOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT SUM(DesktopClicks) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND ContentType = 1 " +
                "AND DesktopClicks > 0",
                    new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);

            // Tablet total, built like the mobile and desktop sums. These three per-device sums
            // run whether or not the Search Console audit is enabled, so without click data they
            // come out as 0.
            _statistics.TotalTabletOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT SUM(TabletClicks) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND ContentType = 1 " +
                "AND TabletClicks > 0",
                    new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);


            // URLS WITH NO ORGANIC VISITS
            _statistics.UrlsWithNoOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND ContentType = 1 " +
                "AND (OrganicVisits = 0 OR OrganicVisits IS NULL)",
                    new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);


            // The no-visits count is measured against InternalHtmlUrls, the base used for the
            // overall coverage of every category in this method. Rows whose OrganicVisits is NULL
            // were counted above as having no visits, so missing visit data raises this figure.
            _statistics.UrlsWithNoOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoOrganicVisits);

            // When no row lacks visits, the extra query is skipped. The indexable and
            // non-indexable counts and their two coverages then keep whatever values they held
            // before this call.
            if (_statistics.UrlsWithNoOrganicVisits > 0)
            {
                // NOT VISITED AND INDEXABLE!
                _statistics.UrlsWithNoOrganicVisitsIndexable = await connection.ExecuteScalarAsync<int>("SELECT " +
                    "COUNT(0) " +
                    "FROM UrlResource " +
                    "WHERE UrlType = 0 " +
                    "AND ContentType = 1 " +
                    "AND IndexableStatus = 0 " +
                    "AND (OrganicVisits = 0 OR OrganicVisits IS NULL)",
                        new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);

                // Derived by subtraction instead of a second query, so the non-indexable part
                // takes every row whose IndexableStatus is not 0, NULL included. Example: 40 rows
                // without visits, 25 of them with IndexableStatus = 0, gives 15 here.
                _statistics.UrlsWithNoOrganicVisitsNotIndexable = _statistics.UrlsWithNoOrganicVisits - _statistics.UrlsWithNoOrganicVisitsIndexable;

                // Each part of the split has its own base. The indexable count is measured against
                // IndexableHtmlUrls and the non-indexable remainder against NonIndexableHtmlUrls,
                // not against InternalHtmlUrls.
                _statistics.UrlsWithNoOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsIndexable);
                _statistics.UrlsWithNoOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsNotIndexable);
            }



            // DISALLOWED URLS WITH ORGANIC VISITS
            _statistics.DisallowedUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND IndexableStatus = 1 " +
                "AND OrganicVisits > 0",
                    new { })
                .ConfigureAwait(false);


            // Counts rows with IndexableStatus = 1 and positive OrganicVisits. Unlike the counts
            // above, this query has no ContentType filter, so rows of any ContentType that pass
            // UrlType = 0 are included. Its coverage still uses InternalHtmlUrls as the base.
            _statistics.DisallowedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisits);

            // Every row in this category goes to the non-indexable side. The indexable part and
            // its coverage are set to 0 without a query, and the non-indexable part equals the
            // whole count. The redirect, 404, error, noindex, canonicalized and forbidden blocks
            // below repeat this pattern.
            _statistics.DisallowedUrlsWithOrganicVisitsIndexable = 0;
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable = _statistics.DisallowedUrlsWithOrganicVisits;

            _statistics.DisallowedUrlsWithOrganicVisitsIndexableCoverage = 0;
            // Only the non-indexable coverage is computed here, against NonIndexableHtmlUrls; the
            // indexable coverage stays at the fixed 0 set just above.
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable);

            // REDIRECTED URLS WITH ORGANIC VISITS
            _statistics.RedirectedUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND CrawlStatus = @CrawlStatus " +
                "AND OrganicVisits > 0",
                    new { CrawlStatus = CrawlStatus.Redirect })
                .ConfigureAwait(false);


            // The redirect count filters on CrawlStatus, bound through the @CrawlStatus parameter,
            // rather than on IndexableStatus. Like the disallowed count, it applies no ContentType
            // filter.
            _statistics.RedirectedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisits);

            _statistics.RedirectedUrlsWithOrganicVisitsIndexable = 0;
            // The whole redirect count is reported as non-indexable, with the indexable part fixed
            // at 0.
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable = _statistics.RedirectedUrlsWithOrganicVisits;

            _statistics.RedirectedUrlsWithOrganicVisitsIndexableCoverage = 0;
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable);

            // 404 URLS WITH ORGANIC VISITS
            _statistics.NotFoundUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND CrawlStatus = @CrawlStatus " +
                "AND OrganicVisits > 0",
                    new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);


            // Same query as the redirect count, with CrawlStatus.NotFound bound to @CrawlStatus. A
            // row holds a single CrawlStatus value, so it can fall into at most one of the
            // redirect, 404 and forbidden counts.
            _statistics.NotFoundUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisits);

            _statistics.NotFoundUrlsWithOrganicVisitsIndexable = 0;
            // As with redirects, all 404 rows with visits are placed on the non-indexable side.
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable = _statistics.NotFoundUrlsWithOrganicVisits;

            _statistics.NotFoundUrlsWithOrganicVisitsIndexableCoverage = 0;
            // Non-indexable coverage uses NonIndexableHtmlUrls as its base, like every split in
            // this method.
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable);


            // ERROR URLS WITH ORGANIC VISITS
            _statistics.ErrorUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND IndexableStatus = @IndexableStatus " +
                "AND OrganicVisits > 0",
                    new { IndexableStatus = IndexableStatus.Error })
                .ConfigureAwait(false);


            // The error count switches back to IndexableStatus and binds IndexableStatus.Error as
            // the parameter. It tests a different column from the CrawlStatus-based counts, so one
            // row can appear both here and in one of those.
            _statistics.ErrorUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.ErrorUrlsWithOrganicVisits);

            _statistics.ErrorUrlsWithOrganicVisitsIndexable = 0;
            // Every error row is reported as non-indexable.
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexable = _statistics.ErrorUrlsWithOrganicVisits;

            _statistics.ErrorUrlsWithOrganicVisitsIndexableCoverage = 0;
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ErrorUrlsWithOrganicVisitsNotIndexable);



            // NOINDEXED URLS WITH ORGANIC VISITS
            var noindexStatuses = new[]
                {
                    IndexableStatus.Noindex, 
                    IndexableStatus.NoindexNofollow, 
                    IndexableStatus.CanonicalizedNoindex, 
                    IndexableStatus.CanonicalizedNoindexNofollow
                };

            // Dapper expands the array bound to IN @IndexableStatuses into one parameter per
            // element, so all four noindex statuses are matched in a single query. Adding a status
            // to noindexStatuses widens this count without changing the SQL.
            _statistics.NoindexedUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND IndexableStatus IN @IndexableStatuses " +
                "AND OrganicVisits > 0",
                    new { IndexableStatuses = noindexStatuses })
                .ConfigureAwait(false);


            // Overall coverage again uses InternalHtmlUrls as its base; this query, too, has no
            // ContentType filter.
            _statistics.NoindexedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisits);

            _statistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
            // As with the other status categories, every noindexed row is counted as
            // non-indexable.
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable = _statistics.NoindexedUrlsWithOrganicVisits;

            _statistics.NoindexedUrlsWithOrganicVisitsIndexable = 0;
            // Non-indexable coverage is taken against NonIndexableHtmlUrls.
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable);



            // CANONICALIZED URLS WITH ORGANIC VISITS
            var canonicalizedStatuses = new[]
                {
                    IndexableStatus.Canonicalized,
                    IndexableStatus.CanonicalizedNoindex,
                    IndexableStatus.CanonicalizedNofollow,
                    IndexableStatus.CanonicalizedNoindexNofollow
                };

            // CanonicalizedNoindex and CanonicalizedNoindexNofollow also appear in
            // noindexStatuses, so one row can be counted both here and in the noindexed count.
            // This query also requires ContentType = 1. It excludes rows whose UrlSource equals
            // the bound UriSource.AMP_HTML_Link value, so those rows are never counted as
            // canonicalized with visits.
            _statistics.CanonicalizedUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND ContentType = 1 " +
                "AND IndexableStatus IN @IndexableStatuses " +
                "AND UrlSource <> @UrlSource " +
                "AND OrganicVisits > 0",
                    new
                    {
                        IndexableStatuses = canonicalizedStatuses,
                        UrlSource = UriSource.AMP_HTML_Link
                    })
                .ConfigureAwait(false);


            // Coverage against InternalHtmlUrls, as for every category total.
            _statistics.CanonicalizedUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisits);

            _statistics.CanonicalizedUrlsWithOrganicVisitsIndexable = 0;
            // The whole canonicalized count goes to the non-indexable side, with the indexable
            // part fixed at 0.
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable = _statistics.CanonicalizedUrlsWithOrganicVisits;

            _statistics.CanonicalizedUrlsWithOrganicVisitsIndexableCoverage = 0;
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable);

            // 403 URLS WITH ORGANIC VISITS
            _statistics.ForbiddenUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND CrawlStatus = @CrawlStatus " +
                "AND OrganicVisits > 0",
                    new { CrawlStatus = CrawlStatus.Forbidden })
                .ConfigureAwait(false);


            // Forbidden rows are selected with CrawlStatus.Forbidden, using the same query shape
            // as the redirect and 404 counts and no ContentType filter.
            _statistics.ForbiddenUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisits);

            _statistics.ForbiddenUrlsWithOrganicVisitsIndexable = 0;
            // All forbidden rows with visits are reported as non-indexable.
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable = _statistics.ForbiddenUrlsWithOrganicVisits;

            _statistics.ForbiddenUrlsWithOrganicVisitsIndexableCoverage = 0;
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable);


            // ORPHANED URLS WITH ORGANIC VISITS
            _statistics.OrphanUrlsWithOrganicVisits = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                "FROM UrlResource " +
                "WHERE UrlType = 0 " +
                "AND OrganicVisits > 0 " +
                "AND UrlSource > 0 " +
                "AND IsOrphaned = 1",
                    new { CrawlStatus = CrawlStatus.Forbidden })
                .ConfigureAwait(false);


            // Orphan rows need OrganicVisits > 0, UrlSource > 0 and IsOrphaned = 1. This query has
            // no ContentType filter, and its coverage uses InternalHtmlUrls like the others.
            _statistics.OrphanUrlsWithOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanUrlsWithOrganicVisits);

            // Unlike the status categories, orphans get a real indexable split, but only when at
            // least one orphan row exists. Otherwise the split fields keep their earlier values.
            if (_statistics.OrphanUrlsWithOrganicVisits > 0)
            {
                // Indexable orphans are the rows matched by the total query that also have
                // IndexableStatus = 0.
                _statistics.OrphanUrlsWithOrganicVisitsIndexable = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource " +
                    "WHERE UrlType = 0 " +
                    "AND OrganicVisits > 0 " +
                    "AND UrlSource > 0 " +
                    "AND IsOrphaned = 1 " +
                    "AND IndexableStatus = 0",
                        new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);

                // The non-indexable part is queried with IndexableStatus > 0 rather than derived
                // by subtraction. The two parts therefore add up to the total only when every
                // orphan row has a non-null, non-negative IndexableStatus; a row with a NULL
                // status lands in neither part.
                _statistics.OrphanUrlsWithOrganicVisitsNotIndexable = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource " +
                    "WHERE UrlType = 0 " +
                    "AND OrganicVisits > 0 " +
                    "AND UrlSource > 0 " +
                    "AND IsOrphaned = 1 " +
                    "AND IndexableStatus > 0",
                        new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);


                // Each orphan part is set against its own base, as in the no-visits split.
                _statistics.OrphanUrlsWithOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsIndexable);
                _statistics.OrphanUrlsWithOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsNotIndexable);
            }

            // CONSOLE DEVICES
            if (_configuration.DoGoogleSearchConsoleAudit)
            {
                // Counts rows with positive MobileClicks whose other two device columns are both
                // NULL or 0. Example: MobileClicks 3, DesktopClicks NULL, TabletClicks 0 is
                // counted here. It is also counted in the no-desktop and no-tablet counts below,
                // but not in the no-mobile count.
                _statistics.UrlsWithOnlyMobileOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND MobileClicks > 0 " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0) " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                // Overall coverage of mobile-only rows against InternalHtmlUrls.
                _statistics.UrlsWithOnlyMobileOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisits);
                
                // The indexable split is queried only when some row is mobile-only; with none, its
                // fields keep their previous values.
                if (_statistics.UrlsWithOnlyMobileOrganicVisits > 0)
                {
                    // Same filter as the mobile-only total plus IndexableStatus = 0.
                    _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND MobileClicks > 0 " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0) " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                    
                    // Non-indexable is the remainder, so rows with any IndexableStatus other than
                    // 0, NULL included, land here. Example: 12 mobile-only rows with 9 indexable
                    // leave 3.
                    _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyMobileOrganicVisits - _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithOnlyMobileOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyMobileOrganicVisitsNotIndexable);
                }

                // Desktop-only mirrors the mobile-only query with the device columns swapped:
                // DesktopClicks must be positive, and MobileClicks and TabletClicks NULL or 0.
                _statistics.UrlsWithOnlyDesktopOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND DesktopClicks > 0 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0) " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                _statistics.UrlsWithOnlyDesktopOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisits);
                
                // The split is skipped when no row is desktop-only.
                if (_statistics.UrlsWithOnlyDesktopOrganicVisits > 0)
                {
                    // Indexable desktop-only rows; the remainder computed below is the
                    // non-indexable part.
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND DesktopClicks > 0 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0) " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                    
                    // Example: 5 desktop-only rows with 5 indexable leaves 0 non-indexable.
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyDesktopOrganicVisits - _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyDesktopOrganicVisitsNotIndexable);
                }

                // Tablet-only is built the same way. The three only-device counts never share a
                // row, because each needs its own column positive and the other two NULL or 0.
                _statistics.UrlsWithOnlyTabletOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND TabletClicks > 0 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0) " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                _statistics.UrlsWithOnlyTabletOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisits);
                
                // The split is skipped when no row is tablet-only.
                if (_statistics.UrlsWithOnlyTabletOrganicVisits > 0)
                {
                    _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND TabletClicks > 0 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0) " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                    
                    // Remainder after the indexable tablet-only rows; a NULL IndexableStatus falls
                    // here.
                    _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable = _statistics.UrlsWithOnlyTabletOrganicVisits - _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithOnlyTabletOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisitsIndexable);
                    _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyTabletOrganicVisitsNotIndexable);
                }

                // Counts rows whose MobileClicks is NULL or 0, whatever the other devices hold. A
                // row with no clicks on any device appears in all three no-device counts, and a
                // desktop-only row appears in both the no-mobile and no-tablet counts.
                _statistics.UrlsWithNoMobileOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                _statistics.UrlsWithNoMobileOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisits);
                
                // The split is queried only for a non-zero total, as in the blocks above.
                if (_statistics.UrlsWithNoMobileOrganicVisits > 0)
                {
                    _statistics.UrlsWithNoMobileOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND (MobileClicks IS NULL OR MobileClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                    
                    // Remainder after the indexable rows, so a NULL IndexableStatus falls on the
                    // non-indexable side.
                    _statistics.UrlsWithNoMobileOrganicVisitsNotIndexable = _statistics.UrlsWithNoMobileOrganicVisits - _statistics.UrlsWithNoMobileOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithNoMobileOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisitsIndexable);
                    _statistics.UrlsWithNoMobileOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoMobileOrganicVisitsNotIndexable);
                }

                // No-desktop count, same shape as the no-mobile count with DesktopClicks tested
                // instead.
                _statistics.UrlsWithNoDesktopOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                _statistics.UrlsWithNoDesktopOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisits);
                
                // The split is skipped when every row has desktop clicks.
                if (_statistics.UrlsWithNoDesktopOrganicVisits > 0)
                {
                    _statistics.UrlsWithNoDesktopOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND (DesktopClicks IS NULL OR DesktopClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                    
                    // Example: 30 rows without desktop clicks, 18 indexable, leaves 12.
                    _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexable = _statistics.UrlsWithNoDesktopOrganicVisits - _statistics.UrlsWithNoDesktopOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithNoDesktopOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisitsIndexable);
                    _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoDesktopOrganicVisitsNotIndexable);
                }

                // No-tablet count. Together with the two counts above it, these sets overlap
                // freely, unlike the only-device counts.
                _statistics.UrlsWithNoTabletOrganicVisits = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);
                
                _statistics.UrlsWithNoTabletOrganicVisitsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisits);
                
                if (_statistics.UrlsWithNoTabletOrganicVisits > 0)
                {
                    _statistics.UrlsWithNoTabletOrganicVisitsIndexable = await
                    connection.ExecuteScalarAsync<int>(
                            "SELECT COUNT(0) FROM UrlResource " +
                            "WHERE UrlType = 0 " +
                            "AND ContentType = 1 " +
                            "AND IndexableStatus = 0 " +
                            "AND (TabletClicks IS NULL OR TabletClicks = 0)",
                            new { CrawlStatus = CrawlStatus.NotFound })
                        .ConfigureAwait(false);

                    // Remainder of the no-tablet rows after the indexable ones.
                    _statistics.UrlsWithNoTabletOrganicVisitsNotIndexable = _statistics.UrlsWithNoTabletOrganicVisits - _statistics.UrlsWithNoTabletOrganicVisitsIndexable;
                    
                    _statistics.UrlsWithNoTabletOrganicVisitsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisitsIndexable);
                    _statistics.UrlsWithNoTabletOrganicVisitsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoTabletOrganicVisitsNotIndexable);
                }
            }

            // GOOGLE ANALYTICS METRICS
            if (_configuration.DoGoogleAnalyticsAudit)
            {
                // Runs only when DoGoogleAnalyticsAudit is set; otherwise this method does not
                // write these fields. BounceRate >= 80 includes a row at exactly 80. A NULL
                // BounceRate fails the comparison in SQL, so rows without the metric are not
                // counted.
                _statistics.UrlsWithHighBounceRate = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                 "FROM UrlResource " +
                                                                                                 "WHERE UrlType = 0 " +
                                                                                                 "AND ContentType = 1 " +
                                                                                                 "AND BounceRate >= 80",
                new { CrawlStatus = CrawlStatus.NotFound })
                .ConfigureAwait(false);
                _statistics.UrlsWithHighBounceRateCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithHighBounceRate);
                // Same guard as the other splits: with no high-bounce rows, the indexable query
                // and the remainder are skipped.
                if (_statistics.UrlsWithHighBounceRate > 0)
                {
                    _statistics.UrlsWithHighBounceRateIndexable = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                               "FROM UrlResource " +
                                                                                                               "WHERE UrlType = 0 " +
                                                                                                               "AND ContentType = 1 " +
                                                                                                               "AND IndexableStatus = 0 " +
                                                                                                               "AND BounceRate >= 80",
                    new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);
                    // Example: 20 high-bounce rows, 14 with IndexableStatus = 0, leaves 6 counted
                    // as non-indexable.
                    _statistics.UrlsWithHighBounceRateNotIndexable = _statistics.UrlsWithHighBounceRate - _statistics.UrlsWithHighBounceRateIndexable;
                    _statistics.UrlsWithHighBounceRateIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithHighBounceRateIndexable);
                    _statistics.UrlsWithHighBounceRateNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithHighBounceRateNotIndexable);
                }

                // AvgTimeOnPage <= 10 includes exactly 10. A NULL AvgTimeOnPage does not satisfy
                // the comparison, so rows lacking the metric are left out rather than treated as
                // low.
                _statistics.UrlsWithLowAvgTimeOnPage = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                   "FROM UrlResource " +
                                                                                                   "WHERE UrlType = 0 " +
                                                                                                   "AND ContentType = 1 " +
                                                                                                   "AND AvgTimeOnPage <= 10",
                    new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);
                _statistics.UrlsWithLowAvgTimeOnPageCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPage);
                // The split is skipped when no row has a low average time on page.
                if (_statistics.UrlsWithLowAvgTimeOnPage > 0)
                {
                    _statistics.UrlsWithLowAvgTimeOnPageIndexable = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                                 "FROM UrlResource " +
                                                                                                                 "WHERE UrlType = 0 " +
                                                                                                                 "AND ContentType = 1 " +
                                                                                                                 "AND IndexableStatus = 0 " +
                                                                                                                 "AND AvgTimeOnPage <= 10",
                    new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);
                    // Remainder after the indexable low-time rows, measured against
                    // NonIndexableHtmlUrls below.
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexable = _statistics.UrlsWithLowAvgTimeOnPage - _statistics.UrlsWithLowAvgTimeOnPageIndexable;
                    _statistics.UrlsWithLowAvgTimeOnPageIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageIndexable);
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageNotIndexable);
                }

                // Requires positive OrganicVisits, and a NULL GoalCompletionsAll counts the same
                // as 0. Rows with traffic but no goal data are therefore included, while rows
                // without organic visits are left out whatever their goal value.
                _statistics.UrlsWithOrganicVisitsAndNoGoalConversions = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                                    "FROM UrlResource " +
                                                                                                                    "WHERE UrlType = 0 " +
                                                                                                                    "AND ContentType = 1 " +
                                                                                                                    "AND OrganicVisits > 0 " +
                                                                                                                    "AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);
                _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsCoverage = Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversions);
                // The split is queried only when at least one such row exists.
                if (_statistics.UrlsWithOrganicVisitsAndNoGoalConversions > 0)
                {
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) " +
                                                                                                                                 "FROM UrlResource " +
                                                                                                                                 "WHERE UrlType = 0 " +
                                                                                                                                 "AND ContentType = 1 " +
                                                                                                                                 "AND IndexableStatus = 0 " +
                                                                                                                                 "AND OrganicVisits > 0 " +
                                                                                                                                 "AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0)",
                    new { CrawlStatus = CrawlStatus.NotFound })
                    .ConfigureAwait(false);
                    // Remainder as in the other splits; with 0 indexable rows, the whole total is
                    // non-indexable.
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable = _statistics.UrlsWithOrganicVisitsAndNoGoalConversions
                                                                                        - _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable;
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexableCoverage = Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable);
                    // Non-indexable coverage against NonIndexableHtmlUrls ends the Analytics
                    // block.
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexableCoverage = Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable);
                }
            }

        }
    }
}
