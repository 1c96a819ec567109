/*
 * Fills the shared _statistics object from aggregate database queries in two steps. One records
 * the deepest crawl depth and the number of scheduled pages, and counts every scheduled page as
 * uncrawled. The other counts image resources with and without alt text, then distinct image URLs
 * with and without it. Each step writes fields only when its query returns a row.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

/// <summary>
/// Gathers statistics for hint evaluation
/// </summary>
public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
    private void CrawlData(IDbConnection connection)
    {
        // Both subqueries run in one round trip, and Max over an empty UrlResource table yields
        // NULL.
        dynamic? statistics = connection.QueryFirstOrDefault(@"
                    SELECT
                        (SELECT Max(Depth) FROM UrlResource) as Depth,
                        (SELECT COUNT(0) FROM PageToCrawl) as ScheduledCount");

        if (statistics != null)
        {
            // A NULL depth becomes 0.
            _statistics.Depth = ((int?)statistics.Depth).GetValueOrDefault();
            // Convert.ToInt32 accepts whichever numeric type the provider returns for COUNT.
            _statistics.ScheduledCount = Convert.ToInt32(statistics.ScheduledCount);
            _statistics.UncrawledUrls = _statistics.ScheduledCount;
        }
    }

    private void ImagesWithAltText(IDbConnection connection)
    {
        // Only images that came from src, srcset (inside img), or meta (og:image)
        var resource = connection.QueryFirstOrDefault(@"
                    SELECT
                        COUNT(0) as Total,
                        COUNT(CASE WHEN AltText IS NULL OR AltText = '' THEN 1 END) as Missing
                    FROM Resource
                    WHERE Source IN (3,4,40)");

        if (resource != null)
        {
            _statistics.TotalImagesElements = (int)resource.Total;
            _statistics.ImagesMissingAltText = (int)resource.Missing;
            // A NULL and an empty alt text both count as missing, so Total 10 with Missing 3 gives
            // 7.
            _statistics.ImagesWithAltText = _statistics.TotalImagesElements - _statistics.ImagesMissingAltText;
        }

        // Only specific 'types' of images - only check images in img tag or og:image meta tag
        var statistics = connection.QueryFirstOrDefault(@"
                    SELECT
                        COUNT(DISTINCT CASE WHEN r.AltText <> '' AND r.AltText IS NOT NULL THEN u.UrlHash END) as WithAlt,
                        COUNT(DISTINCT CASE WHEN r.AltText = '' OR r.AltText IS NULL THEN u.UrlHash END) as MissingAlt
                    FROM UrlResource u
                    INNER JOIN Resource r ON r.UrlHash = u.UrlHash
                    WHERE u.UrlType IN (3,4) AND u.ContentType IN (2, 25) AND u.UrlSource IN (3, 4, 40)");

        if (statistics != null)
        {
            // A URL with some empty and some non-empty alt texts counts in both values, because
            // each distinct count is separate.
            _statistics.ImageUrlsWithAltText = (int)statistics.WithAlt;
            _statistics.ImageUrlsMissingAltText = (int)statistics.MissingAlt;
        }
    }
}
