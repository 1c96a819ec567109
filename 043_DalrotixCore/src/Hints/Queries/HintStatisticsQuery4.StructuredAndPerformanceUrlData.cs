/*
 * Rolls the crawl data of one UrlResource at a time into a shared HintStatistics aggregate. The
 * structured-data collector counts URLs with and without schema entities and sums their entity,
 * pass, fail and validation totals. The performance collector runs only when the crawl settings
 * enable frontend analysis; it adds at most one to each performance counter per URL that fails a
 * budget or crosses a threshold. Both collectors change the HintStatistics they are given, so each
 * should run once per URL, since a second call on the same URL counts it twice.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints.Models;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        #region COLLECTORS

        // STRUCTURED DATA

        private void CollectStructuredData(UrlResource url, HintStatistics hintStatistics)
        {
            // A null or zero entity count marks the URL as having no structured data, and the
            // early return skips every later check, so such a URL adds nothing to any of the
            // summed totals.
            if (url.SchemaEntities == null
                || url.SchemaEntities.Value == 0)
            {
                hintStatistics.UrlsWithoutStructuredData++;
                // Every call adds exactly one to either UrlsWithGoogleSearchFeatures or
                // UrlsWithoutGoogleSearchFeatures, here or in the branch further down, so those
                // two counters together equal the number of URLs collected.
                hintStatistics.UrlsWithoutGoogleSearchFeatures++;
                return;
            }

            hintStatistics.UrlsWithStructuredData++;
            hintStatistics.SchemaEntities += url.SchemaEntities.Value;

            // The failed total grows by the full count, but the URL itself is counted only once,
            // however many of its entities failed.
            if (url.FailedSchemaEntities != null && url.FailedSchemaEntities.Value > 0)
            {
                hintStatistics.FailedSchemaEntities += url.FailedSchemaEntities.Value;
                hintStatistics.UrlsWithFailedSchemaEntities++;
            }

            if (url.PassedSchemaEntities != null && url.PassedSchemaEntities.Value > 0)
            {
                hintStatistics.PassedSchemaEntities += url.PassedSchemaEntities.Value;
                // A URL counts as passed only when none of its entities failed. For example, 3
                // passed and 1 failed adds 3 to PassedSchemaEntities but counts the URL only under
                // UrlsWithFailedSchemaEntities.
                if (url.FailedSchemaEntities == null || url.FailedSchemaEntities.Value == 0)
                {
                    hintStatistics.UrlsWithPassedSchemaEntities++;
                }
            }

            if (url.GoogleSearchFeatures != null && url.GoogleSearchFeatures.Value > 0)
            {
                hintStatistics.GoogleSearchFeatures += url.GoogleSearchFeatures.Value;
                hintStatistics.UrlsWithGoogleSearchFeatures++;
            }
            else
            {
                // Reached when the URL has schema entities but no Google search features. It adds
                // to the same counter as the early return above.
                hintStatistics.UrlsWithoutGoogleSearchFeatures++;
            }

            if (url.FailedGoogleSearchFeatures != null && url.FailedGoogleSearchFeatures.Value > 0)
            {
                hintStatistics.FailedGoogleSearchFeatures += url.FailedGoogleSearchFeatures.Value;
                hintStatistics.UrlsWithFailedGoogleSearchFeatures++;
            }

            if (url.PassedGoogleSearchFeatures != null && url.PassedGoogleSearchFeatures.Value > 0)
            {
                hintStatistics.PassedGoogleSearchFeatures += url.PassedGoogleSearchFeatures.Value;
                // This uses the same rule as the schema entities: any failed feature keeps the URL
                // out of UrlsWithPassedGoogleSearchFeatures, while its passed count is still
                // summed.
                if (url.FailedGoogleSearchFeatures == null || url.FailedGoogleSearchFeatures.Value == 0)
                {
                    hintStatistics.UrlsWithPassedGoogleSearchFeatures++;
                }
            }

            // Validation errors and warnings are only summed; no per-URL counter exists for them.
            if (url.SchemaValidationErrors != null && url.SchemaValidationErrors.Value > 0)
            {
                hintStatistics.SchemaValidationErrors += url.SchemaValidationErrors.Value;
            }

            if (url.GoogleSearchFeatureValidationErrors != null && url.GoogleSearchFeatureValidationErrors.Value > 0)
            {
                hintStatistics.GoogleSearchFeatureValidationErrors += url.GoogleSearchFeatureValidationErrors.Value;
            }

            if (url.GoogleSearchFeatureValidationWarnings != null && url.GoogleSearchFeatureValidationWarnings.Value > 0)
            {
                hintStatistics.GoogleSearchFeatureValidationWarnings += url.GoogleSearchFeatureValidationWarnings.Value;
            }
        }

        /// <summary>
        /// Adds at most one to each performance counter for the given URL. Each check runs on its
        /// own, so one URL can add to many counters.
        /// </summary>
        private void CollectPerformanceUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // With frontend analysis turned off, nothing is counted and every performance counter
            // keeps its prior value.
            if (!_websiteAuditCrawl.Settings.DoFrontend)
            {
                return;
            }

            // PERFORMANCE BUDGET

            if (url.PerformanceBudgetDocument == false)
            {
                // A budget counter rises only when its flag is false. Budgets are checked
                // independently, so a URL failing the script and total budgets adds one to each.
                hintStatistics.FailedPerformanceBudgetDocument++;
            }

            if (url.PerformanceBudgetStyleSheet == false)
            {
                hintStatistics.FailedPerformanceBudgetStyleSheet++;
            }

            if (url.PerformanceBudgetScript == false)
            {
                hintStatistics.FailedPerformanceBudgetScript++;
            }

            if (url.PerformanceBudgetImage == false)
            {
                hintStatistics.FailedPerformanceBudgetImage++;
            }

            if (url.PerformanceBudgetMedia == false)
            {
                hintStatistics.FailedPerformanceBudgetMedia++;
            }

            if (url.PerformanceBudgetFont == false)
            {
                hintStatistics.FailedPerformanceBudgetFont++;
            }

            if (url.PerformanceBudgetThirdParty == false)
            {
                hintStatistics.FailedPerformanceBudgetThirdParty++;
            }

            if (url.PerformanceBudgetOther == false)
            {
                hintStatistics.FailedPerformanceBudgetOther++;
            }

            if (url.PerformanceBudgetTotal == false)
            {
                hintStatistics.FailedPerformanceBudgetTotal++;
            }


            // MINIFY CSS

            if (url.UnMinifiedCss != null && url.UnMinifiedCss > 0)
            {
                // The size of the count does not matter: an UnMinifiedCss of 5 still adds just 1
                // to MinifyCss, so these counters hold numbers of URLs, not numbers of resources.
                hintStatistics.MinifyCss++;
            }

            // MINIFY JAVASCRIPT

            if (url.UnMinifiedJs != null && url.UnMinifiedJs > 0)
            {
                hintStatistics.MinifyJavaScript++;
            }

            // ELIMINATE RENDER BLOCKING RESOURCES

            if (url.RenderBlockingSavings != null && url.RenderBlockingSavings > 0)
            {
                hintStatistics.EliminateRenderBlockingResources++;
            }

            // USE HTTP/2 FOR ITS OWN RESOURCES

            if (url.ResourcesDoNotUseHTTP2 != null && url.ResourcesDoNotUseHTTP2 > 0)
            {
                hintStatistics.UseHTTP2ForItsOwnResources++;
            }

            // AVOID ENORMOUS NETWORK PAYLOADS

            if (url.TotalResourcesTransferSize > 4096)
            {
                // The comparison is strict, so a transfer size of exactly 4096 is not counted,
                // while 4097 is.
                hintStatistics.AvoidEnormousNetworkPayloads++;
            }

            // SERVE IMAGES IN NEXT-GEN FORMATS

            if (url.NextGenFormatSaving > 0)
            {
                // Any positive saving counts the URL once, however large the saving is.
                hintStatistics.ServeImagesInNextGenFormats++;
            }

            // PROPERLY SIZE IMAGES

            if (url.ProperlySizeImages != null && url.ProperlySizeImages > 0)
            {
                hintStatistics.ProperlySizeImages++;
            }

            // IMAGES WITHOUT DIMENSIONS

            if (url.ImagesWithoutDimensions != null && url.ImagesWithoutDimensions > 0)
            {
                hintStatistics.ImagesWithoutDimensions++;
            }

            // DEFER OFFSCREEN IMAGES

            if (url.DeferOffscreenImages != null && url.DeferOffscreenImages > 0)
            {
                hintStatistics.DeferOffscreenImages++;
            }

            // EFFICIENTLY ENCODE IMAGES

            if (url.EfficientlyEncodeImages != null && url.EfficientlyEncodeImages > 0)
            {
                hintStatistics.EfficientlyEncodeImages++;
            }

            // USE VIDEO FORMATS FOR ANIMATED CONTENT

            if (url.EfficientAnimatedContentSavings > 0)
            {
                hintStatistics.UseVideoFormatsForAnimatedContent++;
            }

            // ENSURE TEXT REMAINS VISIBLE DURING WEBFONT LOAD

            if (url.FailedFontDisplayUrls > 0)
            {
                // One URL with any failing font-display entry adds one, whatever the number of
                // failing fonts.
                hintStatistics.EnsureTextRemainsVisibleDuringWebFontLoad++;
            }

            // SERVE STATIC ASSETS WITH EFFICIENT CACHE POLICY

            if (url.ServeStaticAssetsWithAnEfficientCachePolicy > 0)
            {
                hintStatistics.ServeStaticAssetsWithAnEfficientCachePolicy++;
            }

            // ENABLE TEXT COMPRESSION

            if (url.UnCompressedTextResources > 0)
            {
                hintStatistics.EnableTextCompression++;
            }

            // EXCESSIVE DOM SIZE

            if (url.TotalNodes > 1500)
            {
                // The three DOM limits are strict and independent. A page with exactly 1500 nodes
                // is not counted, while one with 1600 nodes and a depth of 40 adds to both the
                // node and depth counters.
                hintStatistics.DomExceedsMaximumTotalNodes++;
            }

            if (url.MaxNodeDepth > 32)
            {
                hintStatistics.DomExceedsMaximumNodeDepth++;
            }

            if (url.MaxNodeWidth > 60)
            {
                hintStatistics.DomExceedsMaximumNodeWidth++;
            }

            // UNUSED CSS

            if (url.StyleSheetsWithUnusedCss > 0)
            {
                // One is added per URL that has any stylesheet with unused CSS, not per
                // stylesheet.
                hintStatistics.UnusedCSS++;
            }

            // UNUSED JAVASCRIPT

            if (url.ScriptsWithUnusedJs > 0)
            {
                // One is added per URL that has any script with unused JavaScript, not per script.
                hintStatistics.UnusedJavaScript++;
            }

        }

        #endregion

    }
}
