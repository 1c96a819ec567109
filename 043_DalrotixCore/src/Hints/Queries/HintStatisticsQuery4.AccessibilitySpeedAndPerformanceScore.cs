/*
 * Gathers accessibility, speed, download and performance figures for a crawled site into hint
 * statistics. One method adds a single URL's accessibility flags to a statistics object passed in
 * by the caller, and does so only when the settings enable accessibility checks. The async methods
 * run scalar SQL queries through Dapper against the UrlResource table and write each result onto
 * the class's _statistics field. Within each method every query is awaited before the next one
 * starts, so all of them share one connection in sequence.
 */
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    /// <summary>
    /// Compile data and aggregate into HintStatistics
    /// </summary>
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Meant to be called once per URL, so each counter ends up as the number of URLs where
        /// that check's flag is true. Each flag is compared with true, so a false flag adds
        /// nothing; a null one, where the property is nullable, adds nothing either. Example: three
        /// URLs whose ColorContrast flags are true, false and true raise AccessibilityColorContrast
        /// by 2.
        /// </summary>
        private void CollectAccessibilityUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // With accessibility turned off, every counter keeps its current value, so this URL
            // contributes nothing to any of them.
            if (!_settings.DoAccessibility)
            {
                return;
            }

            // Counts URLs that have at least one violation, not the violations themselves: a URL
            // with 5 violations adds 1, and a URL with 0 adds nothing.
            if (url.AccessibilityViolations > 0)
            {
                hintStatistics.UrlsWithAccessibilityViolations++;
            }

            // Each check below is independent of the others, so one URL can raise many counters at
            // once, and the counters need not add up to UrlsWithAccessibilityViolations.
            if (url.AccessKeys == true)
            {
                hintStatistics.AccessibilityAccessKeys++;
            }

            if (url.AriaAllowedAttr == true)
            {
                hintStatistics.AccessibilityAriaAllowedAttr++;
            }

            if (url.AriaHiddenBody == true)
            {
                hintStatistics.AccessibilityAriaHiddenBody++;
            }

            if (url.AriaRequiredAttr == true)
            {
                hintStatistics.AccessibilityAriaRequiredAttr++;
            }

            if (url.AriaRequiredChildren == true)
            {
                hintStatistics.AccessibilityAriaRequiredChildren++;
            }

            if (url.AriaRequiredParent == true)
            {
                hintStatistics.AccessibilityAriaRequiredParent++;
            }

            if (url.AriaRoles == true)
            {
                hintStatistics.AccessibilityAriaRoles++;
            }

            if (url.AriaValidAttrValue == true)
            {
                hintStatistics.AccessibilityAriaValidAttrValue++;
            }

            if (url.AriaValidAttr == true)
            {
                hintStatistics.AccessibilityAriaValidAttr++;
            }

            if (url.AudioCaption == true)
            {
                hintStatistics.AccessibilityAudioCaption++;
            }

            if (url.ButtonName == true)
            {
                hintStatistics.AccessibilityButtonName++;
            }

            if (url.Bypass == true)
            {
                hintStatistics.AccessibilityBypass++;
            }

            if (url.ColorContrast == true)
            {
                hintStatistics.AccessibilityColorContrast++;
            }

            if (url.DefinitionList == true)
            {
                hintStatistics.AccessibilityDefinitionList++;
            }

            if (url.Dlitem == true)
            {
                hintStatistics.AccessibilityDlitem++;
            }

            if (url.DocumentTitle == true)
            {
                hintStatistics.AccessibilityDocumentTitle++;
            }

            if (url.DuplicateId == true)
            {
                hintStatistics.AccessibilityDuplicateId++;
            }

            if (url.HtmlHasLang == true)
            {
                hintStatistics.AccessibilityHtmlHasLang++;
            }

            if (url.HtmlLangValid == true)
            {
                hintStatistics.AccessibilityHtmlLangValid++;
            }

            if (url.ImageAlt == true)
            {
                hintStatistics.AccessibilityImageAlt++;
            }

            if (url.InputImageAlt == true)
            {
                hintStatistics.AccessibilityInputImageAlt++;
            }

            if (url.Label == true)
            {
                hintStatistics.AccessibilityLabel++;
            }

            if (url.LayoutTable == true)
            {
                hintStatistics.AccessibilityLayoutTable++;
            }

            if (url.LinkName == true)
            {
                hintStatistics.AccessibilityLinkName++;
            }

            if (url.List == true)
            {
                hintStatistics.AccessibilityList++;
            }

            if (url.ListItem == true)
            {
                hintStatistics.AccessibilityListItem++;
            }

            if (url.Marquee == true)
            {
                hintStatistics.AccessibilityMarquee++;
            }

            if (url.MetaRefresh == true)
            {
                hintStatistics.AccessibilityMetaRefresh++;
            }

            if (url.MetaViewport == true)
            {
                hintStatistics.AccessibilityMetaViewport++;
            }

            if (url.ObjectAlt == true)
            {
                hintStatistics.AccessibilityObjectAlt++;
            }

            if (url.Tabindex == true)
            {
                hintStatistics.AccessibilityTabindex++;
            }

            if (url.SkipLink == true)
            {
                hintStatistics.AccessibilitySkipLink++;
            }

            if (url.TableFakeCaption == true)
            {
                hintStatistics.AccessibilityTableFakeCaption++;
            }

            if (url.TdHasHeader == true)
            {
                hintStatistics.AccessibilityTdHasHeader++;
            }

            if (url.TdHeadersAttr == true)
            {
                hintStatistics.AccessibilityTdHeadersAttr++;
            }

            if (url.ThHasDataCells == true)
            {
                hintStatistics.AccessibilityThHasDataCells++;
            }

            if (url.ValidLang == true)
            {
                hintStatistics.AccessibilityValidLang++;
            }

            if (url.VideoCaption == true)
            {
                hintStatistics.AccessibilityVideoCaption++;
            }

            if (url.VideoDescription == true)
            {
                hintStatistics.AccessibilityVideoDescription++;
            }
        }

        /// <summary>
        /// Finds the largest and smallest value of each averaged timing column over internal URLs
        /// whose ContentType is 1. Each value is multiplied by 1000 inside SQL before the result is
        /// read as an int. Example: an AvgPageLoadTime of 1.25 becomes 1250. Rows whose value is 0
        /// or less are left out, so a page with no recorded time cannot become the fastest. When no
        /// row matches, MAX or MIN returns NULL, which Dapper turns into 0 for an int.
        /// </summary>
        private async Task GoogleAnalyticsSpeedStatistics(IDbConnection connection)
        {
            // Each timing is read by a MAX query for the slowest value and a matching MIN query
            // for the fastest, always under the same filter. Any new timing column should keep the
            // > 0 filter so that both ends of its range stay comparable.
            _statistics.SlowestAvgDomainLookupTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgDomainLookupTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomainLookupTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgDomainLookupTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgDomainLookupTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomainLookupTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.SlowestAvgServerConnectionTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgServerConnectionTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerConnectionTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgServerConnectionTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgServerConnectionTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerConnectionTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.SlowestAvgServerResponseTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgServerResponseTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerResponseTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgServerResponseTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgServerResponseTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerResponseTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.SlowestAvgPageDownloadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgPageDownloadTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageDownloadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgPageDownloadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgPageDownloadTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageDownloadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.SlowestAvgPageLoadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgPageLoadTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageLoadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgPageLoadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgPageLoadTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageLoadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.SlowestAvgDomContentLoadedTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgDomContentLoadedTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomContentLoadedTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgDomContentLoadedTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgDomContentLoadedTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomContentLoadedTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            // Redirection time follows the same rule: only rows with a positive value count. The
            // minimum is therefore the shortest recorded redirect, not 0 for pages that have no
            // redirect time.
            _statistics.SlowestAvgRedirectionTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(AvgRedirectionTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgRedirectionTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestAvgRedirectionTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(AvgRedirectionTime*1000) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND AvgRedirectionTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);
        }

        /// <summary>
        /// Produces two kinds of figures. Slowest, fastest and average times come only from
        /// internal URLs, and only from rows with a positive time. The counts per speed category
        /// come from internal pages plus internal and external resources. Both kinds also require
        /// ContentType 1.
        /// </summary>
        private async Task ResponseAndDownloadTimes(IDbConnection connection)
        {
            // Dapper expands an array passed for an IN parameter into a list of separate
            // parameters, so these three types filter every category count below.
            var urlTypes = new[] { UrlType.Internal, UrlType.InternalResource, UrlType.ExternalResource };

            // TimeToFirstByte is used as stored and is not scaled, unlike the averaged timings
            // above.
            _statistics.SlowestResponseTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(TimeToFirstByte) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestResponseTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(TimeToFirstByte) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            // AVG is converted to an int, so any fractional part of the average is not kept. Rows
            // with a time of 0 or less are left out, so they do not pull the average down.
            _statistics.AverageResponseTime =
                await connection.ExecuteScalarAsync<int>("SELECT AVG(TimeToFirstByte) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            // Counts URLs by the speed category already stored with each row; no threshold is
            // applied here. Note the mapping: Speed.Slow fills the Slow count, while
            // Speed.VerySlow fills the Slowest count.
            _statistics.SlowServerResponseTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                    new { Speed = Speed.Slow, UrlType = urlTypes })
                .ConfigureAwait(false);

            _statistics.SlowestServerResponseTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                    new { Speed = Speed.VerySlow, UrlType = urlTypes })
                .ConfigureAwait(false);

            // Medium and Fast follow the same query, and only the @Speed value changes. A row with
            // any other stored speed is not counted in any of the four buckets.
            _statistics.MediumServerResponseTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                    new { Speed = Speed.Medium, UrlType = urlTypes })
                .ConfigureAwait(false);

            _statistics.FastServerResponseTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                    new { Speed = Speed.Fast, UrlType = urlTypes })
                .ConfigureAwait(false);

            // Download time is handled the same way as response time: extremes and average over
            // internal rows with a positive DownloadTime only.
            _statistics.SlowestDownloadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MAX(DownloadTime) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.FastestDownloadTime =
                await connection.ExecuteScalarAsync<int>("SELECT MIN(DownloadTime) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            _statistics.AverageDownloadTime =
                await connection.ExecuteScalarAsync<int>("SELECT AVG(DownloadTime) FROM UrlResource WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0", new { UrlType = UrlType.Internal }).ConfigureAwait(false);

            // The bucket counts read the DownloadSpeed column rather than TimeToFirstByteSpeed,
            // but use the same three URL types and the same Speed values.
            _statistics.SlowDownloadTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                    new { Speed = Speed.Slow, UrlType = urlTypes })
                .ConfigureAwait(false);

            _statistics.SlowestDownloadTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                    new { Speed = Speed.VerySlow, UrlType = urlTypes })
                .ConfigureAwait(false);

            _statistics.MediumDownloadTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                    new { Speed = Speed.Medium, UrlType = urlTypes })
                .ConfigureAwait(false);

            _statistics.FastDownloadTimeUrls = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                    new { Speed = Speed.Fast, UrlType = urlTypes })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Averages the stored PerformanceScore over rows where UrlType is 0, CrawlStatus is 1 and
        /// ContentType is 1. The filter values are written into the SQL, so the parameter object is
        /// empty. Rows with a NULL score are excluded, so scores of 80, 60 and NULL average to 70.
        /// With no scored rows the result is 0.
        /// </summary>
        private async Task PerformanceScore(IDbConnection connection)
        {
            _statistics.PerformanceScore = await connection.ExecuteScalarAsync<int>(
                    "SELECT AVG(PerformanceScore) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND PerformanceScore IS NOT NULL",
                    new { })
                .ConfigureAwait(false);
        }
    }
}
