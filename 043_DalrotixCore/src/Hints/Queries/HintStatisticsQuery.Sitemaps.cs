/*
 * Fills the sitemap counters of the shared _statistics object from two aggregate SQL queries run
 * on the given connection. The first query splits XmlSitemap rows into index and plain sitemaps by
 * IsIndex. The second counts UrlResource rows with ContentType = 1 by their sitemap, crawl and
 * indexability columns. Each query yields one dynamic row whose columns are cast to int and copied
 * onto the properties of the same name.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
     /// <summary>
     /// Runs the two queries in turn on the caller's connection and does not open or close it. A
     /// property keeps its prior value when its query returns no row.
     /// </summary>
     private void Sitemaps(IDbConnection connection)
    {
        // COUNT counts only non-null CASE results, so a row with a null IsIndex lands in neither
        // column; rows with IsIndex 1, 0, 0 and null give IndexSitemaps 1 and Sitemaps 2.
        var sitemapCounts = connection.QueryFirstOrDefault("""
                    SELECT
                        COUNT(CASE WHEN IsIndex = 1 THEN 1 END) as IndexSitemaps,
                        COUNT(CASE WHEN IsIndex = 0 THEN 1 END) as Sitemaps
                    FROM XmlSitemap
                """);

        // Without GROUP BY the aggregate returns one row even on an empty table, so in that case
        // both counts come back as 0 rather than the row being missing.
        if (sitemapCounts != null)
        {
            _statistics.IndexSitemaps = (int)sitemapCounts.IndexSitemaps;
            _statistics.Sitemaps = (int)sitemapCounts.Sitemaps;
        }

        // Get sitemap-related URL counts
        var sitemapUrlCounts = connection.QueryFirstOrDefault("""
                    SELECT
                        COUNT(CASE WHEN FoundInSitemap = 1 THEN 1 END) as SitemapUrls,
                        COUNT(CASE WHEN IFNULL(FoundInSitemap, 0) = 0 AND UrlType = 0 THEN 1 END) as NotFoundInSitemaps,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IFNULL(FoundInCrawl, 0) = 0 THEN 1 END) as UrlsOnlyFoundInSitemaps,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IFNULL(FoundInCrawl, 0) = 0 AND IndexableStatus IN (0, 4) THEN 1 END) as IndexableUrlsOnlyFoundInSitemaps,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND FoundInMulitpleSitemaps = 1 THEN 1 END) as UrlsInMultipleSitemaps,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IndexableStatus IN (0, 4) THEN 1 END) as IndexableSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IndexableStatus NOT IN (0, 4) THEN 1 END) as NonIndexableSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 2 THEN 1 END) as RedirectedSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 3 THEN 1 END) as NotFoundSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 4 AND HttpStatus != 200 THEN 1 END) as ErrorSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 5 THEN 1 END) as ForbiddenSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 6 THEN 1 END) as TimeoutSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND CrawlStatus = 7 THEN 1 END) as DisallowedSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IndexableStatus IN (5, 6, 7, 8) THEN 1 END) as CanonicalizedSitemapUrls,
                        COUNT(CASE WHEN FoundInSitemap = 1 AND IndexableStatus IN (2, 3, 6, 8) THEN 1 END) as NoindexedSitemapUrls
                    FROM UrlResource
                    WHERE ContentType = 1
                """);

        // In the query above, IFNULL makes a null FoundInSitemap or FoundInCrawl count as 0, so
        // rows with unset flags still match. NotFoundInSitemaps covers any row with UrlType = 0
        // not flagged as found in a sitemap, not only sitemap URLs.
        if (sitemapUrlCounts != null)
        {
            _statistics.SitemapUrls = (int)sitemapUrlCounts.SitemapUrls;
            _statistics.NotFoundInSitemaps = (int)sitemapUrlCounts.NotFoundInSitemaps;
            _statistics.UrlsOnlyFoundInSitemaps = (int)sitemapUrlCounts.UrlsOnlyFoundInSitemaps;
            _statistics.IndexableUrlsOnlyFoundInSitemaps = (int)sitemapUrlCounts.IndexableUrlsOnlyFoundInSitemaps;
            _statistics.UrlsInMultipleSitemaps = (int)sitemapUrlCounts.UrlsInMultipleSitemaps;
            _statistics.IndexableSitemapUrls = (int)sitemapUrlCounts.IndexableSitemapUrls;
            // A sitemap URL with a null IndexableStatus fails both IN (0, 4) and NOT IN (0, 4), so
            // IndexableSitemapUrls plus NonIndexableSitemapUrls can be less than SitemapUrls.
            _statistics.NonIndexableSitemapUrls = (int)sitemapUrlCounts.NonIndexableSitemapUrls;
            _statistics.RedirectedSitemapUrls = (int)sitemapUrlCounts.RedirectedSitemapUrls;
            _statistics.NotFoundSitemapUrls = (int)sitemapUrlCounts.NotFoundSitemapUrls;
            // A row with a null HttpStatus fails the != 200 test and is not counted here.
            _statistics.ErrorSitemapUrls = (int)sitemapUrlCounts.ErrorSitemapUrls;
            _statistics.ForbiddenSitemapUrls = (int)sitemapUrlCounts.ForbiddenSitemapUrls;
            _statistics.TimeoutSitemapUrls = (int)sitemapUrlCounts.TimeoutSitemapUrls;
            _statistics.DisallowedSitemapUrls = (int)sitemapUrlCounts.DisallowedSitemapUrls;
            // The status lists overlap, so a row with IndexableStatus 6 or 8 counts in both
            // CanonicalizedSitemapUrls and NoindexedSitemapUrls.
            _statistics.CanonicalizedSitemapUrls = (int)sitemapUrlCounts.CanonicalizedSitemapUrls;
            _statistics.NoindexedSitemapUrls = (int)sitemapUrlCounts.NoindexedSitemapUrls;
        }
    }
}
