/*
 * Counts crawled internal URLs by organic-visit and Google Analytics conditions in the UrlResource
 * table and stores the counts on the shared _statistics object. One aggregate query returns every
 * organic-visit counter in a single row. Each counter is copied to _statistics and turned into a
 * coverage value with HintStatisticsClient.Coverage, against InternalHtmlUrls, IndexableHtmlUrls
 * or NonIndexableHtmlUrls. This method reads those three totals but never sets them, so they need
 * their values before it runs for the coverages to mean anything. A second query runs only when
 * _configuration.DoGoogleAnalyticsAudit is true and counts HTML pages with a high bounce rate, a
 * short average time on page, or organic visits with no goal completions.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries;

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
    /// <summary>
    /// Runs one aggregate query, then maps its columns onto _statistics. Some derived fields are
    /// written only when their parent count is above zero. When it is zero they keep whatever value
    /// they already had.
    /// </summary>
    private void TotalOrganicVisits(IDbConnection connection)
    {
        // These two status sets overlap: the combined canonicalized-plus-noindex states appear in
        // both, so one URL can count as noindexed and as canonicalized.
        int[] noindexStatuses = [(int)IndexableStatus.Noindex, (int)IndexableStatus.NoindexNofollow, (int)IndexableStatus.CanonicalizedNoindex, (int)IndexableStatus.CanonicalizedNoindexNofollow];
        int[] canonicalValues = [(int)IndexableStatus.Canonicalized, (int)IndexableStatus.CanonicalizedNoindex, (int)IndexableStatus.CanonicalizedNofollow, (int)IndexableStatus.CanonicalizedNoindexNofollow];

        // The sets are written into the SQL text as comma-separated integers rather than bound as
        // parameters. Because they come from int-cast enum values, only digits and commas enter
        // the statement.
        string noindexInClause = string.Join(",", noindexStatuses);
        string canonicalInClause = string.Join(",", canonicalValues);

        // Each COUNT(CASE WHEN ... THEN 1 END) counts only rows where the condition holds, since
        // the CASE yields NULL otherwise. An aggregate with no GROUP BY returns one row even when
        // no URL matches, and IFNULL keeps the visit total at 0 rather than NULL in that case. A
        // NULL OrganicVisits counts as "no visits" in the first two counters but fails every
        // "OrganicVisits > 0" test. Only some counters also require ContentType = 1. The orphan
        // counters treat IndexableStatus 0 as indexable and anything above 0 as not indexable.
        var organicResults = connection.QueryFirstOrDefault($@"
        SELECT
            IFNULL(SUM(OrganicVisits), 0) AS TotalOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND ContentType = 1 AND (OrganicVisits = 0 OR OrganicVisits IS NULL) THEN 1 END) AS UrlsWithNoOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND ContentType = 1 AND IndexableStatus = 0 AND (OrganicVisits = 0 OR OrganicVisits IS NULL) THEN 1 END) AS UrlsWithNoOrganicVisitsIndexable,
            COUNT(CASE WHEN UrlType = 0 AND IndexableStatus = 1 AND OrganicVisits > 0 THEN 1 END) AS DisallowedUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND CrawlStatus = @RedirectStatus AND OrganicVisits > 0 THEN 1 END) AS RedirectedUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND CrawlStatus = @NotFoundStatus AND OrganicVisits > 0 THEN 1 END) AS NotFoundUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND IndexableStatus = @ErrorStatus AND OrganicVisits > 0 THEN 1 END) AS ErrorUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND IndexableStatus IN ({noindexInClause}) AND OrganicVisits > 0 THEN 1 END) AS NoindexedUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND ContentType = 1 AND IndexableStatus IN ({canonicalInClause}) AND UrlSource <> @AmpSource AND OrganicVisits > 0 THEN 1 END) AS CanonicalizedUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND CrawlStatus = @ForbiddenStatus AND OrganicVisits > 0 THEN 1 END) AS ForbiddenUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1 THEN 1 END) AS OrphanUrlsWithOrganicVisits,
            COUNT(CASE WHEN UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1 AND IndexableStatus = 0 THEN 1 END) AS OrphanUrlsWithOrganicVisitsIndexable,
            COUNT(CASE WHEN UrlType = 0 AND OrganicVisits > 0 AND UrlSource > 0 AND IsOrphaned = 1 AND IndexableStatus > 0 THEN 1 END) AS OrphanUrlsWithOrganicVisitsNotIndexable
        FROM UrlResource
        WHERE UrlType = 0", new
        {
            RedirectStatus = (int)CrawlStatus.Redirect,
            NotFoundStatus = (int)CrawlStatus.NotFound,
            ErrorStatus = (int)IndexableStatus.Error,
            AmpSource = (int)UriSource.AMP_HTML_Link,
            ForbiddenStatus = (int)CrawlStatus.Forbidden
        });

        // All assignments below depend on this row. If no row comes back, every organic-visit
        // field on _statistics is left untouched.
        if (organicResults != null)
        {
            _statistics.TotalOrganicVisits = (int)organicResults.TotalOrganicVisits;
            _statistics.UrlsWithNoOrganicVisits = (int)organicResults.UrlsWithNoOrganicVisits;

            // Coverage for the whole no-visit count is measured against all internal HTML URLs.
            // The indexable and non-indexable parts below use their own totals.
            _statistics.UrlsWithNoOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoOrganicVisits);

            // The split is written only when there is something to split, so a zero count leaves
            // the indexable and not-indexable fields as they were.
            if (_statistics.UrlsWithNoOrganicVisits > 0)
            {
                _statistics.UrlsWithNoOrganicVisitsIndexable = (int)organicResults.UrlsWithNoOrganicVisitsIndexable;
                // The not-indexable part is found by subtraction rather than queried: 40 HTML URLs
                // with no visits, of which 25 are indexable, gives 15 not indexable.
                _statistics.UrlsWithNoOrganicVisitsNotIndexable = _statistics.UrlsWithNoOrganicVisits - _statistics.UrlsWithNoOrganicVisitsIndexable;
                _statistics.UrlsWithNoOrganicVisitsIndexableCoverage = HintStatisticsClient.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsIndexable);
                _statistics.UrlsWithNoOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoOrganicVisitsNotIndexable);
            }

            _statistics.DisallowedUrlsWithOrganicVisits = (int)organicResults.DisallowedUrlsWithOrganicVisits;
            _statistics.DisallowedUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisits);
            // A disallowed URL is treated as not indexable as a whole, so its not-indexable count
            // equals its total. That coverage is taken against NonIndexableHtmlUrls. The
            // redirected, not-found, error, noindexed, canonicalized and forbidden blocks below
            // follow the same pattern.
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable = _statistics.DisallowedUrlsWithOrganicVisits;
            _statistics.DisallowedUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.DisallowedUrlsWithOrganicVisitsNotIndexable);

            // Redirects are chosen by CrawlStatus rather than IndexableStatus, as are not-found
            // and forbidden below.
            _statistics.RedirectedUrlsWithOrganicVisits = (int)organicResults.RedirectedUrlsWithOrganicVisits;
            _statistics.RedirectedUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisits);
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable = _statistics.RedirectedUrlsWithOrganicVisits;
            _statistics.RedirectedUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.RedirectedUrlsWithOrganicVisitsNotIndexable);

            _statistics.NotFoundUrlsWithOrganicVisits = (int)organicResults.NotFoundUrlsWithOrganicVisits;
            _statistics.NotFoundUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisits);
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable = _statistics.NotFoundUrlsWithOrganicVisits;
            _statistics.NotFoundUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NotFoundUrlsWithOrganicVisitsNotIndexable);

            // Error URLs, unlike redirects, are chosen by IndexableStatus.Error, which is bound
            // through the ErrorStatus parameter.
            _statistics.ErrorUrlsWithOrganicVisits = (int)organicResults.ErrorUrlsWithOrganicVisits;
            _statistics.ErrorUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.ErrorUrlsWithOrganicVisits);
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexable = _statistics.ErrorUrlsWithOrganicVisits;
            _statistics.ErrorUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ErrorUrlsWithOrganicVisitsNotIndexable);

            // This is the count of URLs whose status is in the noindex set above, which includes
            // the canonicalized noindex variants.
            _statistics.NoindexedUrlsWithOrganicVisits = (int)organicResults.NoindexedUrlsWithOrganicVisits;
            _statistics.NoindexedUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisits);
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable = _statistics.NoindexedUrlsWithOrganicVisits;
            _statistics.NoindexedUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NoindexedUrlsWithOrganicVisitsNotIndexable);

            // In the query, this count covers only HTML content and skips URLs whose UrlSource is
            // the AMP HTML link source. It is therefore narrower than the noindexed count, which
            // has neither filter.
            _statistics.CanonicalizedUrlsWithOrganicVisits = (int)organicResults.CanonicalizedUrlsWithOrganicVisits;
            _statistics.CanonicalizedUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisits);
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable = _statistics.CanonicalizedUrlsWithOrganicVisits;
            _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.CanonicalizedUrlsWithOrganicVisitsNotIndexable);

            _statistics.ForbiddenUrlsWithOrganicVisits = (int)organicResults.ForbiddenUrlsWithOrganicVisits;
            _statistics.ForbiddenUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisits);
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable = _statistics.ForbiddenUrlsWithOrganicVisits;
            _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ForbiddenUrlsWithOrganicVisitsNotIndexable);

            // Orphan counts require UrlSource > 0 and IsOrphaned = 1 as well as visits above zero.
            _statistics.OrphanUrlsWithOrganicVisits = (int)organicResults.OrphanUrlsWithOrganicVisits;
            _statistics.OrphanUrlsWithOrganicVisitsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanUrlsWithOrganicVisits);

            // Here both parts of the split come straight from the query instead of one being
            // derived by subtraction. Their sum equals the orphan total only if IndexableStatus is
            // never negative or NULL.
            if (_statistics.OrphanUrlsWithOrganicVisits > 0)
            {
                _statistics.OrphanUrlsWithOrganicVisitsIndexable = (int)organicResults.OrphanUrlsWithOrganicVisitsIndexable;
                _statistics.OrphanUrlsWithOrganicVisitsNotIndexable = (int)organicResults.OrphanUrlsWithOrganicVisitsNotIndexable;
                _statistics.OrphanUrlsWithOrganicVisitsIndexableCoverage = HintStatisticsClient.Coverage(_statistics.IndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsIndexable);
                _statistics.OrphanUrlsWithOrganicVisitsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.OrphanUrlsWithOrganicVisitsNotIndexable);
            }
        }

        // Google Analytics
        if (_configuration.DoGoogleAnalyticsAudit)
        {
            // This query has no parameters, and its thresholds are literals: a bounce rate of 80
            // or more, and an average time on page of 10 or less. It is limited to internal HTML
            // URLs. A NULL BounceRate or AvgTimeOnPage fails its comparison and is not counted,
            // while a NULL GoalCompletionsAll counts the same as zero.
            var gaResults = connection.QueryFirstOrDefault(@"
                    SELECT
                        COUNT(CASE WHEN BounceRate >= 80 THEN 1 END) AS UrlsWithHighBounceRate,
                        COUNT(CASE WHEN BounceRate >= 80 AND IndexableStatus = 0 THEN 1 END) AS UrlsWithHighBounceRateIndexable,
                        COUNT(CASE WHEN AvgTimeOnPage <= 10 THEN 1 END) AS UrlsWithLowAvgTimeOnPage,
                        COUNT(CASE WHEN AvgTimeOnPage <= 10 AND IndexableStatus = 0 THEN 1 END) AS UrlsWithLowAvgTimeOnPageIndexable,
                        COUNT(CASE WHEN OrganicVisits > 0 AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0) THEN 1 END) AS UrlsWithOrganicVisitsAndNoGoalConversions,
                        COUNT(CASE WHEN OrganicVisits > 0 AND (GoalCompletionsAll IS NULL OR GoalCompletionsAll = 0) AND IndexableStatus = 0 THEN 1 END) AS UrlsWithOrganicVisitsAndNoGoalConversionsIndexable
                    FROM UrlResource
                    WHERE UrlType = 0 AND ContentType = 1");

            // As with the first query, a missing row leaves every Google Analytics field on
            // _statistics unchanged.
            if (gaResults != null)
            {
                _statistics.UrlsWithHighBounceRate = (int)gaResults.UrlsWithHighBounceRate;
                _statistics.UrlsWithHighBounceRateCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithHighBounceRate);

                // A zero count skips the split, so the indexable and not-indexable bounce fields
                // stay as they were.
                if (_statistics.UrlsWithHighBounceRate > 0)
                {
                    _statistics.UrlsWithHighBounceRateIndexable = (int)gaResults.UrlsWithHighBounceRateIndexable;
                    // Derived by subtraction: 12 high-bounce pages with 9 indexable gives 3 not
                    // indexable, measured against NonIndexableHtmlUrls.
                    _statistics.UrlsWithHighBounceRateNotIndexable = _statistics.UrlsWithHighBounceRate - _statistics.UrlsWithHighBounceRateIndexable;
                    _statistics.UrlsWithHighBounceRateIndexableCoverage = HintStatisticsClient.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithHighBounceRateIndexable);
                    _statistics.UrlsWithHighBounceRateNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithHighBounceRateNotIndexable);
                }

                _statistics.UrlsWithLowAvgTimeOnPage = (int)gaResults.UrlsWithLowAvgTimeOnPage;
                _statistics.UrlsWithLowAvgTimeOnPageCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPage);

                // The same skip-on-zero and subtraction pattern applies to pages with a short
                // average time on page.
                if (_statistics.UrlsWithLowAvgTimeOnPage > 0)
                {
                    _statistics.UrlsWithLowAvgTimeOnPageIndexable = (int)gaResults.UrlsWithLowAvgTimeOnPageIndexable;
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexable = _statistics.UrlsWithLowAvgTimeOnPage - _statistics.UrlsWithLowAvgTimeOnPageIndexable;
                    _statistics.UrlsWithLowAvgTimeOnPageIndexableCoverage = HintStatisticsClient.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageIndexable);
                    _statistics.UrlsWithLowAvgTimeOnPageNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithLowAvgTimeOnPageNotIndexable);
                }

                // This count needs organic visits above zero and no recorded goal completions.
                // Like the other Google Analytics counters, its coverage base is all internal HTML
                // URLs.
                _statistics.UrlsWithOrganicVisitsAndNoGoalConversions = (int)gaResults.UrlsWithOrganicVisitsAndNoGoalConversions;
                _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsCoverage = HintStatisticsClient.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversions);

                if (_statistics.UrlsWithOrganicVisitsAndNoGoalConversions > 0)
                {
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable = (int)gaResults.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable;
                    // As above, the not-indexable part is the total minus the indexable part that
                    // the query returned.
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable = _statistics.UrlsWithOrganicVisitsAndNoGoalConversions - _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable;
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexableCoverage = HintStatisticsClient.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsIndexable);
                    _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexableCoverage = HintStatisticsClient.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable);
                }
            }
        }
    }
}
