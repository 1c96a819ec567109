/*
 * Fills the shared _statistics object with accessibility, page-speed and structured-data figures
 * for a site audit, using two different routes. CollectAccessibilityUrlData and
 * CollectStructuredData are handed one UrlResource at a time and only increment or add to
 * counters. Their totals therefore build up across calls, and a URL passed twice is counted twice.
 * GoogleAnalyticsSpeedStatistics and ResponseAndDownloadTimes instead run aggregate SQL against
 * the UrlResource table through the given connection, and they overwrite their fields with each
 * result. The per-URL methods and the query methods write disjoint fields, so the order in which
 * they are called does not change the results.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Tallies which accessibility checks a single URL raised, adding one to each matching
        /// counter in _statistics. The flags are independent, so one URL can raise many counters at
        /// once. For example, a page with ImageAlt and Label both true adds one to
        /// AccessibilityImageAlt and one to AccessibilityLabel. The violation counter counts URLs,
        /// not violations, so a URL with 5 violations adds 1.
        /// </summary>
        private void CollectAccessibilityUrlData(UrlResource url, HintStatistics templateHintStatistics)
        {
            // With accessibility disabled in settings, nothing is counted and every accessibility
            // counter keeps whatever value it already held.
            if (!_settings.DoAccessibility)
                return;

            //build accessibility statistics
            if (url.AccessibilityViolations > 0)
                _statistics.UrlsWithAccessibilityViolations++;

            // Each flag is compared with true rather than used directly, so a false flag (or a
            // null one, if the property is nullable) leaves its counter unchanged. The same
            // pattern holds for every check below.
            if (url.AccessKeys == true)
                _statistics.AccessibilityAccessKeys++;

            if (url.AriaAllowedAttr == true)
                _statistics.AccessibilityAriaAllowedAttr++;

            if (url.AriaHiddenBody == true)
                _statistics.AccessibilityAriaHiddenBody++;

            if (url.AriaRequiredAttr == true)
                _statistics.AccessibilityAriaRequiredAttr++;

            if (url.AriaRequiredChildren == true)
                _statistics.AccessibilityAriaRequiredChildren++;

            if (url.AriaRequiredParent == true)
                _statistics.AccessibilityAriaRequiredParent++;

            if (url.AriaRoles == true)
                _statistics.AccessibilityAriaRoles++;

            if (url.AriaValidAttrValue == true)
                _statistics.AccessibilityAriaValidAttrValue++;

            if (url.AriaValidAttr == true)
                _statistics.AccessibilityAriaValidAttr++;

            if (url.AudioCaption == true)
                _statistics.AccessibilityAudioCaption++;

            if (url.ButtonName == true)
                _statistics.AccessibilityButtonName++;

            if (url.Bypass == true)
                _statistics.AccessibilityBypass++;

            if (url.ColorContrast == true)
                _statistics.AccessibilityColorContrast++;

            if (url.DefinitionList == true)
                _statistics.AccessibilityDefinitionList++;

            if (url.Dlitem == true)
                _statistics.AccessibilityDlitem++;

            if (url.DocumentTitle == true)
                _statistics.AccessibilityDocumentTitle++;

            if (url.DuplicateId == true)
                _statistics.AccessibilityDuplicateId++;

            if (url.HtmlHasLang == true)
                _statistics.AccessibilityHtmlHasLang++;

            if (url.HtmlLangValid == true)
                _statistics.AccessibilityHtmlLangValid++;

            if (url.ImageAlt == true)
                _statistics.AccessibilityImageAlt++;

            if (url.InputImageAlt == true)
                _statistics.AccessibilityInputImageAlt++;

            if (url.Label == true)
                _statistics.AccessibilityLabel++;

            if (url.LayoutTable == true)
                _statistics.AccessibilityLayoutTable++;

            if (url.LinkName == true)
                _statistics.AccessibilityLinkName++;

            if (url.List == true)
                _statistics.AccessibilityList++;

            if (url.ListItem == true)
                _statistics.AccessibilityListItem++;

            if (url.Marquee == true)
                _statistics.AccessibilityMarquee++;

            if (url.MetaRefresh == true)
                _statistics.AccessibilityMetaRefresh++;

            if (url.MetaViewport == true)
                _statistics.AccessibilityMetaViewport++;

            if (url.ObjectAlt == true)
                _statistics.AccessibilityObjectAlt++;

            if (url.Tabindex == true)
                _statistics.AccessibilityTabindex++;

            if (url.SkipLink == true)
                _statistics.AccessibilitySkipLink++;

            if (url.TableFakeCaption == true)
                _statistics.AccessibilityTableFakeCaption++;

            if (url.TdHasHeader == true)
                _statistics.AccessibilityTdHasHeader++;

            if (url.TdHeadersAttr == true)
                _statistics.AccessibilityTdHeadersAttr++;

            if (url.ThHasDataCells == true)
                _statistics.AccessibilityThHasDataCells++;

            if (url.ValidLang == true)
                _statistics.AccessibilityValidLang++;

            if (url.VideoCaption == true)
                _statistics.AccessibilityVideoCaption++;

            // Nothing iterates the flags generically, so a flag without its own block like this
            // one is never counted.
            if (url.VideoDescription == true)
                _statistics.AccessibilityVideoDescription++;
        }

        /// <summary>
        /// Records the largest and smallest value of each per-page average timing column, using
        /// only internal pages with ContentType 1 and one SQL round trip per figure. Each column is
        /// multiplied by 1000 inside the query before MAX or MIN and read back as int, so an
        /// average of 0.25 becomes 250. The scaling has to stay inside the SQL, because converting
        /// 0.25 to int before scaling could not give 250.
        /// </summary>
        private void GoogleAnalyticsSpeedStatistics(IDbConnection connection)
        {
            //page timings
            _statistics.SlowestAvgDomainLookupTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgDomainLookupTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomainLookupTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            // The > 0 filter drops rows whose value is zero or below, so such a row never becomes
            // the fastest value. If no row is left, MIN and MAX give SQL NULL, and the field gets
            // whatever ExecuteScalarSafeTimed returns for that.
            _statistics.FastestAvgDomainLookupTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgDomainLookupTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomainLookupTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            _statistics.SlowestAvgServerConnectionTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgServerConnectionTime*1000) FROM UrlResource " +
                                                                                                "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerConnectionTime > 0",
                                                                                                new { UrlType = UrlType.Internal });

            _statistics.FastestAvgServerConnectionTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgServerConnectionTime*1000) FROM UrlResource " +
                                                                                                "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerConnectionTime > 0",
                                                                                                new { UrlType = UrlType.Internal });

            _statistics.SlowestAvgServerResponseTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgServerResponseTime*1000) FROM UrlResource " +
                                                                                              "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerResponseTime > 0",
                                                                                              new { UrlType = UrlType.Internal });

            _statistics.FastestAvgServerResponseTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgServerResponseTime*1000) FROM UrlResource " +
                                                                                              "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgServerResponseTime > 0",
                                                                                              new { UrlType = UrlType.Internal });

            _statistics.SlowestAvgPageDownloadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgPageDownloadTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageDownloadTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            _statistics.FastestAvgPageDownloadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgPageDownloadTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageDownloadTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            _statistics.SlowestAvgPageLoadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgPageLoadTime*1000) FROM UrlResource " +
                                                                                        "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageLoadTime > 0",
                                                                                        new { UrlType = UrlType.Internal });

            _statistics.FastestAvgPageLoadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgPageLoadTime*1000) FROM UrlResource " +
                                                                                        "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgPageLoadTime > 0",
                                                                                        new { UrlType = UrlType.Internal });

            _statistics.SlowestAvgDomContentLoadedTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgDomContentLoadedTime*1000) FROM UrlResource " +
                                                                                                "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomContentLoadedTime > 0",
                                                                                                new { UrlType = UrlType.Internal });

            _statistics.FastestAvgDomContentLoadedTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgDomContentLoadedTime*1000) FROM UrlResource " +
                                                                                                "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgDomContentLoadedTime > 0",
                                                                                                new { UrlType = UrlType.Internal });

            // Redirection time uses the same filter, so pages whose stored redirection time is
            // zero are left out of both the slowest and the fastest figure.
            _statistics.SlowestAvgRedirectionTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(AvgRedirectionTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgRedirectionTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            _statistics.FastestAvgRedirectionTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(AvgRedirectionTime*1000) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND AvgRedirectionTime > 0",
                                                                                            new { UrlType = UrlType.Internal });
        }

        /// <summary>
        /// Computes response-time (TimeToFirstByte) and download-time figures. Slowest, fastest and
        /// average use only internal pages with ContentType 1 and values above zero, and these
        /// columns are read unscaled, unlike the *1000 averages above. The bucket counts use a
        /// wider set of URL types, so the four bucket counts for one measure need not add up to the
        /// number of pages behind its min, max and average.
        /// </summary>
        private void ResponseAndDownloadTimes(IDbConnection connection)
        {
            // Bound as a whole to IN @UrlType in the bucket queries below, which widens them to
            // internal pages, internal resources and external resources. The min, max and average
            // queries bind the single UrlType.Internal instead.
            var urlTypes = new[] { UrlType.Internal, UrlType.InternalResource, UrlType.ExternalResource };

            //response and download times
            _statistics.SlowestResponseTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(TimeToFirstByte) FROM UrlResource " +
                                                                                     "WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0",
                                                                                     new { UrlType = UrlType.Internal });

            _statistics.FastestResponseTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(TimeToFirstByte) FROM UrlResource " +
                                                                                     "WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0",
                                                                                     new { UrlType = UrlType.Internal });

            // AVG also skips values of zero or below, so a page with TimeToFirstByte 0 does not
            // pull the average down. For example, values 0, 200 and 400 average to 300, not 200.
            _statistics.AverageResponseTime = connection.ExecuteScalarSafeTimed<int>("SELECT AVG(TimeToFirstByte) FROM UrlResource " +
                                                                                     "WHERE UrlType = @UrlType AND ContentType = 1 AND TimeToFirstByte > 0",
                                                                                     new { UrlType = UrlType.Internal });

            // Each bucket query counts rows whose stored TimeToFirstByteSpeed equals one Speed
            // value. A row with any other Speed value is counted by none of the four queries.
            _statistics.SlowServerResponseTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                            "WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                                                                                            new { Speed = Speed.Slow, UrlType = urlTypes });

            // The "Slowest" counter maps to the Speed.VerySlow bucket, not to a maximum. The
            // stored speed class decides the bucket rather than the time value, and no > 0 filter
            // applies here.
            _statistics.SlowestServerResponseTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                               "WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                                                                                               new { Speed = Speed.VerySlow, UrlType = urlTypes });

            _statistics.MediumServerResponseTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                              "WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                                                                                              new { Speed = Speed.Medium, UrlType = urlTypes });

            _statistics.FastServerResponseTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                            "WHERE UrlType IN @UrlType AND ContentType = 1 AND TimeToFirstByteSpeed = @Speed",
                                                                                            new { Speed = Speed.Fast, UrlType = urlTypes });

            // The download figures mirror the response ones, with DownloadTime and DownloadSpeed
            // in place of TimeToFirstByte and TimeToFirstByteSpeed.
            _statistics.SlowestDownloadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MAX(DownloadTime) FROM UrlResource " +
                                                                                            "WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0",
                                                                                            new { UrlType = UrlType.Internal });

            _statistics.FastestDownloadTime = connection.ExecuteScalarSafeTimed<int>("SELECT MIN(DownloadTime) FROM UrlResource " +
                                                                                     "WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0",
                                                                                     new { UrlType = UrlType.Internal });

            _statistics.AverageDownloadTime = connection.ExecuteScalarSafeTimed<int>("SELECT AVG(DownloadTime) FROM UrlResource " +
                                                                                     "WHERE UrlType = @UrlType AND ContentType = 1 AND DownloadTime > 0",
                                                                                     new { UrlType = UrlType.Internal });

            _statistics.SlowDownloadTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                      "WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                                                                                      new { Speed = Speed.Slow, UrlType = urlTypes });

            // As above, "Slowest" is the Speed.VerySlow bucket.
            _statistics.SlowestDownloadTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                         "WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                                                                                         new { Speed = Speed.VerySlow, UrlType = urlTypes });

            _statistics.MediumDownloadTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                        "WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                                                                                        new { Speed = Speed.Medium, UrlType = urlTypes });

            _statistics.FastDownloadTimeUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource " +
                                                                                      "WHERE UrlType IN @UrlType AND ContentType = 1 AND DownloadSpeed = @Speed",
                                                                                      new { Speed = Speed.Fast, UrlType = urlTypes });
        }

        /// <summary>
        /// Adds one URL's structured-data and search-feature counts to _statistics. Each call adds
        /// exactly one to either UrlsWithStructuredData or UrlsWithoutStructuredData. It also adds
        /// exactly one to either UrlsWithGoogleSearchFeatures or UrlsWithoutGoogleSearchFeatures,
        /// so each pair sums to the number of URLs processed.
        /// </summary>
        private void CollectStructuredData(UrlResource url, HintStatistics templateHintStatistics)
        {
            // A missing or zero entity count ends the work for this URL here, counting it as
            // having neither structured data nor search features. None of the later counters,
            // including the validation errors, are touched for it.
            if (!url.SchemaEntities.HasValue || url.SchemaEntities.Value == 0)
            {
                _statistics.UrlsWithoutStructuredData++;
                _statistics.UrlsWithoutGoogleSearchFeatures++;

                return;
            }

            // From here on SchemaEntities is known to hold a value above zero, so reading .Value
            // cannot throw.
            _statistics.UrlsWithStructuredData++;
            _statistics.SchemaEntities += url.SchemaEntities.Value;

            // A URL counts toward UrlsWithFailedSchemaEntities when at least one of its entities
            // failed, and its failed total is added.
            if (url.FailedSchemaEntities.HasValue && url.FailedSchemaEntities.Value > 0)
            {
                _statistics.FailedSchemaEntities += url.FailedSchemaEntities.Value;
                _statistics.UrlsWithFailedSchemaEntities++;
            }

            if (url.PassedSchemaEntities.HasValue && url.PassedSchemaEntities.Value > 0)
            {
                _statistics.PassedSchemaEntities += url.PassedSchemaEntities.Value;

                // A URL is counted as passed only if none of its entities failed, so a mixed URL
                // lands in the failed count alone while its passed entities still join the total.
                // For example, 2 failed and 3 passed adds 2 and 3 to the entity totals, 1 to
                // UrlsWithFailedSchemaEntities and 0 to UrlsWithPassedSchemaEntities.
                if (!url.FailedSchemaEntities.HasValue || url.FailedSchemaEntities.Value == 0)
                    _statistics.UrlsWithPassedSchemaEntities++;
            }

            // The else branch completes the with/without search-feature pair for URLs that have
            // structured data but no features.
            if (url.GoogleSearchFeatures.HasValue && url.GoogleSearchFeatures.Value > 0)
            {
                _statistics.GoogleSearchFeatures += url.GoogleSearchFeatures.Value;
                _statistics.UrlsWithGoogleSearchFeatures++;
            }
            else
            {
                _statistics.UrlsWithoutGoogleSearchFeatures++;
            }

            // The failed and passed feature checks do not depend on the GoogleSearchFeatures
            // branch above, so they run even when that count is null or zero.
            if (url.FailedGoogleSearchFeatures.HasValue && url.FailedGoogleSearchFeatures.Value > 0)
            {
                _statistics.FailedGoogleSearchFeatures += url.FailedGoogleSearchFeatures.Value;
                _statistics.UrlsWithFailedGoogleSearchFeatures++;
            }

            if (url.PassedGoogleSearchFeatures.HasValue && url.PassedGoogleSearchFeatures.Value > 0)
            {
                _statistics.PassedGoogleSearchFeatures += url.PassedGoogleSearchFeatures.Value;

                // This follows the same rule as for schema entities: a URL with any failed feature
                // is not counted among the passed ones.
                if (!url.FailedGoogleSearchFeatures.HasValue || url.FailedGoogleSearchFeatures.Value == 0)
                    _statistics.UrlsWithPassedGoogleSearchFeatures++;
            }

            // The comparison without .Value is a lifted nullable comparison, which is false for
            // null, so it agrees with the HasValue check before it.
            if (url.SchemaValidationErrors.HasValue && url.SchemaValidationErrors > 0)
            {
                _statistics.SchemaValidationErrors += url.SchemaValidationErrors.Value;
            }

            // Validation errors and warnings are only summed, with no per-URL count kept for them.
            // Because of the early return, they are counted only for URLs that have schema
            // entities.
            if (url.GoogleSearchFeatureValidationErrors.HasValue && url.GoogleSearchFeatureValidationErrors.Value > 0)
            {
                _statistics.GoogleSearchFeatureValidationErrors += url.GoogleSearchFeatureValidationErrors.Value;
            }

            if (url.GoogleSearchFeatureValidationWarnings.HasValue && url.GoogleSearchFeatureValidationWarnings.Value > 0)
            {
                _statistics.GoogleSearchFeatureValidationWarnings += url.GoogleSearchFeatureValidationWarnings.Value;
            }
        }
    }
}
