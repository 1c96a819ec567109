/*
 * For one crawled URL, checks its frontend findings against fixed thresholds and flags, and adds
 * one to a matching counter in the shared _statistics object for each check the URL fails. Nothing
 * is counted unless the crawl settings enable frontend checks. A further block of checks runs only
 * when _isChromeCrawl is set. Each counter rises by at most one per URL, so the totals count URLs
 * rather than occurrences, and calling the method twice for the same URL counts it twice.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        private void CollectFrontendUrlData(UrlResource url, HintStatistics templateHintStatistics)
        {
            // These size limits are compared with strict greater-than against the URL's size
            // properties, so a value equal to a limit is not counted.
            const int maxCssSize = 500;
            const int maxJsSize = 500;
            const int maxImageSize = 1000;
            const int maxMobileSize = 1600;
            const int maxWebfontSize = 200;

            // Returning here leaves every counter untouched for this URL, including the
            // Chrome-only ones further down.
            if (!_websiteAuditCrawl.Settings.DoFrontend)
            {
                return;
            }

            // A null location means no compatibility mode was found anywhere, so this counts URLs
            // that lack one.
            if (url.DocumentCompatibilityModeLocation == null)
            {
                _statistics.DocumentCompatibilityModeNotSet++;
            }

            // Comparing nullable flags with == true means a null (unknown) value is never counted;
            // the == false checks below likewise skip null.
            if (url.DocumentCompatibilityModeMetaPositionInvalid == true)
            {
                _statistics.DocumentCompatibilityModeMetaPositionInvalid++;
            }

            if (url.DocumentCompatibilityModeInHeadAndHeadersDiffer == true)
            {
                _statistics.DocumentCompatibilityModeInHeadAndHeadersDiffer++;
            }

            if (url.CharSetLocation == null)
            {
                _statistics.CharSetIsNotSpecifiedInHeadOrHeaders++;
            }

            if (url.CharSetMetaPositionInvalid == true)
            {
                _statistics.CharSetMetaIsNotFirstElementInHead++;
            }

            if (url.CharSetIsUtf8 == false)
            {
                _statistics.CharSetIsNotUtf8++;
            }

            // A location of Head means the charset appears only in the document head, so this
            // counts it as missing from the response headers.
            if (url.CharSetLocation == Html.CharSetLocation.Head)
            {
                _statistics.CharacterSetMissingFromHeaders++;
            }

            if (url.TotalCssSize > maxCssSize)
            {
                _statistics.TotalCombinedCssSizeTooBig++;
            }

            if (url.TotalJsSize > maxJsSize)
            {
                _statistics.TotalCombinedJsSizeTooBig++;
            }

            if (url.TotalImageSize > maxImageSize)
            {
                _statistics.TotalCombinedImageSizeTooBig++;
            }

            // The counter is bumped when the flag is false, so it counts URLs where the
            // stylesheet-before-script ordering does not hold; the two critical-CSS counters below
            // work the same way.
            if (url.StyleSheetsLoadedBeforeJavascript == false)
            {
                _statistics.StyleSheetsLoadedBeforeJavascript++;
            }

            if (url.LoadsCriticalCssInHead == false)
            {
                _statistics.LoadsCriticalCssInHead++;
            }

            if (url.LoadsCriticalCssInHeadFirst == false)
            {
                _statistics.LoadsCriticalCssInHeadFirst++;
            }

            // Strictly more than three synchronous script files is needed: a page with 4 is
            // counted, one with 3 is not.
            if (url.JavaScriptSyncFileCount > 3)
            {
                _statistics.TooManySynchronousJavascriptRequests++;
            }

            if (url.PageByteSize > maxMobileSize)
            {
                _statistics.MobilePageByteSizeTooBig++;
            }

            if (url.IsMinified == false)
            {
                _statistics.HtmlNotMinified++;
            }

            // A missing noscript element is only counted when the page actually loads JavaScript;
            // a page with zero script files and no noscript is not flagged.
            if (url.BodyElementContainsNoScript == false && url.JavaScriptFileCount > 0)
            {
                _statistics.MissingNoscript++;
            }

            if (url.ResourcesWithEmptySrcOrHref > 0)
            {
                _statistics.ContainsEmptySrcOrHrefAttributes++;
            }

            // Only whether the count is positive matters here: a URL with 5 single points of
            // failure adds 1, the same as one with 1.
            if (url.SinglePointOfFailures > 0)
            {
                _statistics.SinglePointOfFailures++;
            }

            if (url.ImageMapsCount > 0)
            {
                _statistics.RendersImageMaps++;
            }

            if (url.MissingViewport == true)
            {
                _statistics.MissingViewport++;
            }

            if (url.HasMultipleViewports == true)
            {
                _statistics.MultipleViewports++;
            }

            // ViewportWidth holds a single enum value, so at most one of these two width counters
            // can rise for a given URL; the same holds for the two initial-scale checks.
            if (url.ViewportWidth == Html.ViewportError.WidthMissing)
            {
                _statistics.HasViewportWidthMissing++;
            }

            if (url.ViewportWidth == Html.ViewportError.WidthSet)
            {
                _statistics.HasViewportWidthErrorSet++;
            }

            if (url.ViewportInitialScale == Html.ViewportError.InitialScaleMissing)
            {
                _statistics.HasViewportInitialScaleMissing++;
            }

            if (url.ViewportInitialScale == Html.ViewportError.InitialScaleSet)
            {
                _statistics.HasViewportInitialScaleSet++;
            }

            if (url.ViewportUserScalable == Html.ViewportError.UserScalableSet)
            {
                _statistics.HasViewportUserScalableSet++;
            }

            if (url.ViewportMaximumScale == Html.ViewportError.MaximumScaleSet)
            {
                _statistics.HasViewportMaximumScaleSet++;
            }

            if (url.ViewportMinimumScale == Html.ViewportError.MinimumScaleSet)
            {
                _statistics.HasViewportMinimumScaleSet++;
            }

            // A time to first byte of exactly 600 is not counted; 601 is.
            if (url.TimeToFirstByte > 600)
            {
                _statistics.SlowServerResponseTime++;
            }

            if (url.FileByteSize > maxCssSize)
            {
                _statistics.HtmlSizeTooBig++;
            }

            if (url.HtmlResponseContainsContent == false)
            {
                _statistics.HtmlResponseDoesNotContainContent++;
            }

            // These checks use values that are only collected when the crawl is Chrome-based, so
            // for other crawls these counters stay at whatever they were.
            if (_isChromeCrawl)
            {
                // Content scaling is only judged when no viewport error was recorded, so a page
                // already flagged for its viewport is not counted a second time here.
                if (url.ViewportError == null && url.SizeContentToViewport == false)
                {
                    _statistics.ContentDoesNotScaleToDevice++;
                }

                if (url.TapTargetsTooSmall == true)
                {
                    _statistics.TapTargetsTooSmall++;
                }

                if (url.ScaledImageCount > 0)
                {
                    _statistics.UrlsWithScaledImages++;
                }

                if (url.OffScreenImageCount > 0)
                {
                    _statistics.UrlsWithOffScreenImages++;
                }

                if (url.HiddenImageCount > 0)
                {
                    _statistics.UrlsWithHiddenImages++;
                }

                // The three DOM limits are strict: 1501 nodes, depth 33 or width 61 is the first
                // value that counts.
                if (url.TotalNodes > 1500)
                {
                    _statistics.DomExceedsMaximumTotalNodes++;
                }

                if (url.MaxNodeDepth > 32)
                {
                    _statistics.DomExceedsMaximumNodeDepth++;
                }

                if (url.MaxNodeWidth > 60)
                {
                    _statistics.DomExceedsMaximumNodeWidth++;
                }

                // The lower bound keeps a font size of 0 out of the count; 11 counts, 12 does not.
                if (url.BaseFontSize > 0 && url.BaseFontSize < 12)
                {
                    _statistics.FontSizeTooSmall++;
                }

                if (url.ConsoleMessages > 0)
                {
                    _statistics.HasConsoleMessages++;
                }

                if (url.JavaScriptErrors > 0)
                {
                    _statistics.HasJavaScriptErrors++;
                }

                // Valid and invalid are counted separately so that a null result adds to neither;
                // the two totals need not add up to the number of URLs.
                if (url.ValidHtml == false)
                {
                    _statistics.HtmlNotValid++;
                }

                if (url.ValidHtml == true)
                {
                    _statistics.HtmlValid++;
                }

                if (url.DuplicateHtmlIds == true)
                {
                    _statistics.DuplicateHtmlIds++;
                }

                if (url.SpecialCharacterNotEscaped == true)
                {
                    _statistics.SpecialCharacterNotEscaped++;
                }

                if (url.TagPairMissing == true)
                {
                    _statistics.TagPairMissing++;
                }

                if (url.UppercaseTagName == true)
                {
                    _statistics.UppercaseTagName++;
                }

                if (url.DuplicateAttribute == true)
                {
                    _statistics.DuplicateAttribute++;
                }

                if (url.UppercaseAttribute == true)
                {
                    _statistics.UppercaseAttribute++;
                }

                if (url.AttributeHasUnsafeCharacter == true)
                {
                    _statistics.AttributeHasUnsafeCharacter++;
                }

                if (url.AttributeHasDoubleQuotes == true)
                {
                    _statistics.AttributeHasDoubleQuotes++;
                }

                // Compared with maxWebfontSize, so a combined font size of exactly that limit
                // passes.
                if (url.TotalWebfontSize > maxWebfontSize)
                {
                    _statistics.TotalCombinedFontSizeTooBig++;
                }

                // More than five web fonts is needed; a page with exactly five is not counted.
                if (url.WebfontCount > 5)
                {
                    _statistics.TooManyWebfonts++;
                }

                if (url.OverWeightedWebfonts > 0)
                {
                    _statistics.OverWeightedWebfonts++;
                }

                if (url.TooManyRequestsPerDomain == true)
                {
                    _statistics.TooManyRequestsPerDomain++;
                }
            }
        }
    }
}
