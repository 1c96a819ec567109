/*
 * Scores one crawled page against a set of performance checks and writes the resulting counts,
 * sizes, savings and pass/fail flags onto that page's UrlResource and onto its individual
 * resources. Check runs the page-level steps in a fixed order, reading the browser data held by
 * the CrawledPage and the per-resource records on the UrlResource. PostAuditCheck runs later, once
 * the full list of report resources exists, for checks that need resources from across the report.
 * Both entry points store their inputs in instance fields that the private steps read, so one
 * instance handles one page at a time. Failures inside either entry point are swallowed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DiffPlex.DiffBuilder.Model;
using PuppeteerSharp;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Utilities;
using ContentType = Dalrotix.Core.Http.ContentType;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.WebsiteAuditor.Urls;
using TimeSpan = System.TimeSpan;
using Dalrotix.Core.WebsiteAuditor.Resources;

namespace Dalrotix.Core.WebsiteAuditor.Performance
{
    public sealed class PerformanceAudit
    {
        /// <summary>
        /// Supplies the budget, the root domain used to decide what counts as third-party, and the
        /// mobile flag that picks the viewport scale factor.
        /// </summary>
        private readonly IWebsiteAuditorConfiguration _configuration;
        /// <summary>
        /// Size limits per resource category, compared against the kilobyte totals from
        /// BuildResourceCountsAndSizes, so they must be in the same units.
        /// </summary>
        private readonly PerformanceBudget _performanceBudget;
        /// <summary>
        /// Set by Check and read by the page-level steps. PostAuditCheck does not set it.
        /// </summary>
        private CrawledPage _crawledPage;
        /// <summary>
        /// Receives every figure this class computes. It is overwritten on each Check or
        /// PostAuditCheck call, so calls for different pages must not overlap on one instance.
        /// </summary>
        private UrlResource _urlResource;

        public PerformanceAudit(IWebsiteAuditorConfiguration configuration)
        {
            _configuration = configuration;
            _performanceBudget = configuration.PerformanceBudget;
            new TldLookup();
        }

        /// <summary>
        /// Leaves the configuration and budget unset. Check's first step reads the budget, and any
        /// resulting exception ends the remaining steps silently.
        /// </summary>
        public PerformanceAudit() { }

        /// <summary>
        /// Returns early when the page has no resource list. Otherwise it runs the steps in order
        /// inside one try, so an exception in any step skips every step after it without any
        /// report.
        /// </summary>
        public void Check(CrawledPage crawledPage, UrlResource urlResource)
        {
            _crawledPage = crawledPage;
            _urlResource = urlResource;

            if (_crawledPage.Resources == null)
            {
                return;
            }

            try
            {
                // Runs first because it rebuilds the category counts and sizes that the budget
                // flags are derived from.
                CalculatePerformanceBudget();
                EnsureTextRemainsVisibleDuringWebFontLoad();
                EliminateRenderBlockingResources();
                EfficientCachePolicy(); //cant be post audit as we need ChromeRequestEntry to be populated, along with Downloaded. 
                Images();
                RemoveUnusedCode();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Must run after every page has been crawled, because both checks count over all report
        /// resources rather than only this page's. Only _urlResource is set here, so these steps
        /// must not read _crawledPage.
        /// </summary>
        public void PostAuditCheck(UrlResource urlResource, IEnumerable<UrlResource> urlResources)
        {
            try
            {
                _urlResource = urlResource;

                MinifyCssAndJs(urlResources);
                EnableTextCompression(urlResources);
            }
            catch
            {

            }

        }

        /// <summary>
        /// Zeroes every counter first, so repeated calls for the same UrlResource recount from
        /// scratch rather than adding to earlier totals.
        /// </summary>
        private void BuildResourceCountsAndSizes()
        {
            _urlResource.TotalResources = 0;
            _urlResource.TotalResourcesSize = 0;
            _urlResource.TotalResourcesTransferSize = 0;
            _urlResource.Documents = 0;
            _urlResource.DocumentsSize = 0;
            _urlResource.DocumentsTransferSize = 0;
            _urlResource.StyleSheets = 0;
            _urlResource.StyleSheetsSize = 0;
            _urlResource.StyleSheetsTransferSize = 0;
            _urlResource.Images = 0;
            _urlResource.ImagesSize = 0;
            _urlResource.ImagesTransferSize = 0;
            _urlResource.Media = 0;
            _urlResource.MediaSize = 0;
            _urlResource.MediaTransferSize = 0;
            _urlResource.Font = 0;
            _urlResource.FontSize = 0;
            _urlResource.FontTransferSize = 0;
            _urlResource.Scripts = 0;
            _urlResource.ScriptsSize = 0;
            _urlResource.ScriptsTransferSize = 0;
            _urlResource.Other = 0;
            _urlResource.OtherSize = 0;
            _urlResource.OtherTransferSize = 0;
            _urlResource.ThirdParty = 0;
            _urlResource.ThirdPartySize = 0;
            _urlResource.ThirdPartyTransferSize = 0;

            // The page's own document is counted once from the page-level request entry, before
            // any listed resources, so TotalResources and Documents start at 1.
            var documentSize = _crawledPage.ChromeRequestEntry.EncodedDataLength.ToKilobytes();
            var documentTransferSize = _crawledPage.ChromeRequestEntry.TransferSize.ToKilobytes();

            _urlResource.TotalResources += 1;
            _urlResource.TotalResourcesSize += documentSize;
            _urlResource.TotalResourcesTransferSize += documentTransferSize;
            _urlResource.Documents += 1;
            _urlResource.DocumentsSize += documentSize;
            _urlResource.DocumentsTransferSize += documentTransferSize;
            foreach (var crawledPageResource in _crawledPage.Resources)
            {
                // Only http and https schemes pass, so data:, blob: and similar URIs add nothing
                // to counts or sizes.
                if (crawledPageResource.Uri.Scheme.StartsWith("http", StringComparison.Ordinal))
                {
                    // A zero encoded or transferred size falls back to the raw file byte size. For
                    // example, EncodedFileSize 0 with FileByteSize 5000 uses 5000, converted by
                    // ToKilobytes.
                    var size = crawledPageResource.EncodedFileSize == 0 ? crawledPageResource.FileByteSize.ToKilobytes() : crawledPageResource.EncodedFileSize.ToKilobytes();
                    var transferSize = crawledPageResource.TransferredFileSize == 0 ? crawledPageResource.FileByteSize.ToKilobytes() : crawledPageResource.TransferredFileSize.ToKilobytes();

                    _urlResource.TotalResources += 1;
                    _urlResource.TotalResourcesSize += size;
                    _urlResource.TotalResourcesTransferSize += transferSize;

                    // Each resource lands in exactly one category. Ping and Manifest requests are
                    // counted with images, and any type not listed goes to Other.
                    switch (crawledPageResource.ChromeRequestEntry.Type)
                    {
                        case ResourceType.Document:
                            _urlResource.Documents += 1;
                            _urlResource.DocumentsSize += size;
                            _urlResource.DocumentsTransferSize += transferSize;
                            break;
                        case ResourceType.StyleSheet:
                            _urlResource.StyleSheets += 1;
                            _urlResource.StyleSheetsSize += size;
                            _urlResource.StyleSheetsTransferSize += transferSize;
                            break;
                        case ResourceType.Image:
                        case ResourceType.Ping:
                        case ResourceType.Manifest:
                            _urlResource.Images += 1;
                            _urlResource.ImagesSize += size;
                            _urlResource.ImagesTransferSize += transferSize;
                            break;
                        case ResourceType.Media:
                            _urlResource.Media += 1;
                            _urlResource.MediaSize += size;
                            _urlResource.MediaTransferSize += transferSize;
                            break;
                        case ResourceType.Font:
                            _urlResource.Font += 1;
                            _urlResource.FontSize += size;
                            _urlResource.FontTransferSize += transferSize;
                            break;
                        case ResourceType.Script:
                            _urlResource.Scripts += 1;
                            _urlResource.ScriptsSize += size;
                            _urlResource.ScriptsTransferSize += transferSize;
                            break;
                        default:
                            _urlResource.Other += 1;
                            _urlResource.OtherSize += size;
                            _urlResource.OtherTransferSize += transferSize;
                            break;
                    }

                    // Third-party is counted on top of the category above, so those totals
                    // overlap. A host is first-party when it matches the page host exactly,
                    // case-sensitively, or ends with the configured root domain. With root domain
                    // example.com, cdn.example.com is first-party and static.other.net is
                    // third-party.
                    if (!(string.Equals(crawledPageResource.Uri.Host, _crawledPage.Uri.Host, StringComparison.Ordinal) || (_configuration.RootDomainUrl.IsNotNullOrEmpty() && crawledPageResource.Uri.Host.EndsWith(_configuration.RootDomainUrl, StringComparison.Ordinal))))
                    {
                        _urlResource.ThirdParty += 1;
                        _urlResource.ThirdPartySize += size;
                        _urlResource.ThirdPartyTransferSize += transferSize;
                    }
                }
            }

        }

        /// <summary>
        /// Each flag is true only when the category size exists and does not exceed its budget. A
        /// size of 300 against a budget of 250 gives false.
        /// </summary>
        private void CalculatePerformanceBudget()
        {
            BuildResourceCountsAndSizes();

            _urlResource.PerformanceBudgetDocument = _urlResource.DocumentsSize <= _performanceBudget.Document && _urlResource.DocumentsSize.HasValue;
            _urlResource.PerformanceBudgetStyleSheet = _urlResource.StyleSheetsSize <= _performanceBudget.Stylesheet && _urlResource.StyleSheetsSize.HasValue;
            _urlResource.PerformanceBudgetScript = _urlResource.ScriptsSize <= _performanceBudget.Script && _urlResource.ScriptsSize.HasValue;
            _urlResource.PerformanceBudgetImage = _urlResource.ImagesSize <= _performanceBudget.Image && _urlResource.ImagesSize.HasValue;
            _urlResource.PerformanceBudgetMedia = _urlResource.MediaSize <= _performanceBudget.Media && _urlResource.MediaSize.HasValue;
            _urlResource.PerformanceBudgetFont = _urlResource.FontSize <= _performanceBudget.Font && _urlResource.FontSize.HasValue;
            _urlResource.PerformanceBudgetThirdParty = _urlResource.ThirdPartySize <= _performanceBudget.ThirdParty && _urlResource.ThirdPartySize.HasValue;
            _urlResource.PerformanceBudgetOther = _urlResource.OtherSize <= _performanceBudget.Other && _urlResource.OtherSize.HasValue;
            _urlResource.PerformanceBudgetTotal = _urlResource.TotalResourcesSize <= _performanceBudget.Total && _urlResource.TotalResourcesSize.HasValue;
        }

        /// <summary>
        /// Reads the UrlResource's resource records rather than the crawled page's list. A script
        /// or stylesheet counts only when its WastedBytes is present and strictly above the
        /// threshold constant, so exactly 2.048 is not counted while 2.05 is.
        /// </summary>
        private void RemoveUnusedCode()
        {
            _urlResource.StyleSheetsWithUnusedCss = 0;
            _urlResource.ScriptsWithUnusedJs = 0;
            foreach (var files in _urlResource.Resources)
            {
                if (files.Source == UriSource.Javascript)
                {
                    if (files.WastedBytes != null)
                    {
                        if (files.WastedBytes > IGNORE_UNUSED_CODE_BYTES)
                        {
                            _urlResource.ScriptsWithUnusedJs += 1;
                        }
                    }
                }

                if (files.Source == UriSource.StyleSheet)
                {
                    if (files.WastedBytes != null)
                    {
                        if (files.WastedBytes > IGNORE_UNUSED_CODE_BYTES)
                        {
                            _urlResource.StyleSheetsWithUnusedCss += 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The current page itself counts as one uncompressed resource whenever its compression is
        /// missing or None, whatever its content type.
        /// </summary>
        private void EnableTextCompression(IEnumerable<UrlResource> urlResources)
        {
            _urlResource.UnCompressedTextResources = 0;
            if (_urlResource.Compression == null || _urlResource.Compression == Compression.None)
            {
                _urlResource.UnCompressedTextResources += 1;
            }
            //any other resources in the report that are text based
            foreach (var urlResource in urlResources)
                switch (urlResource.ContentType)
                {
                    case ContentType.HTML:
                    case ContentType.CSS:
                    case ContentType.Javascript:
                    case ContentType.Json:
                    case ContentType.Text:
                    case ContentType.SVG:
                    case ContentType.AMP:
                        if (urlResource.Compression == null || urlResource.Compression == Compression.None)
                        {
                            _urlResource.UnCompressedTextResources += 1;
                        }
                        break;
                }
        }

        /// <summary>
        /// Threshold for the animated GIF check. A GIF is only costed when its TotalBytes exceeds
        /// this value.
        /// </summary>
        private void Images()
        {
            int inefficiencySaving = 102400;
            // All six image counters are reset here, so totals reflect only this run.
            _urlResource.DeferOffscreenImages = 0;
            _urlResource.ProperlySizeImages = 0;
            _urlResource.NextGenFormatSaving = 0;
            _urlResource.EfficientlyEncodeImages = 0;
            _urlResource.EfficientAnimatedContentSavings = 0;
            _urlResource.ImagesWithoutDimensions = 0;
            foreach (var resource in _urlResource.Resources)
            {
                if (resource == null)
                {
                    continue;
                }
                // Each resource has its own try, so an exception on one image skips only that
                // image's remaining checks, and counters already raised for it stay raised.
                try
                {

                    switch (resource.Source)
                    {
                        case UriSource.ImageTag:
                        case UriSource.AMPImageTag:
                        case UriSource.StyleSheetImage:
                        case UriSource.PictureTag:
                        case UriSource.ImageSrcSet:
                        case UriSource.PictureSrcSet:
                        case UriSource.ScriptImage:
                            // Resources with no browser image data are skipped entirely, even when
                            // their source is an image type.
                            if (resource.Image != null)
                            {
                                var AttributeWidth = resource.AttributeWidth != null ? resource.AttributeWidth.Value.ToString(CultureInfo.InvariantCulture) : "";
                                var AttributeHeight = resource.AttributeHeight != null ? resource.AttributeHeight.Value.ToString(CultureInfo.InvariantCulture) : "";
                                var heightAttribute = AttributeHeight;
                                var styleAttribute = string.Empty;
                                // Passes the attribute width and height with an empty style, so
                                // only the browser image's aspect-ratio flag can excuse a missing
                                // dimension here.
                                if (IsImageMissingDimensions(AttributeWidth, heightAttribute, styleAttribute, resource.Image))
                                {
                                    resource.MissingDimensions = true;
                                    _urlResource.ImagesWithoutDimensions += 1;
                                }
                                // The scaling check needs TotalBytes. IsProperlySized also returns
                                // false for an image already marked as scaled, so it can be
                                // counted again on a later run.
                                if (resource.TotalBytes != null && !IsProperlySized(resource))
                                {
                                    resource.IsScaledImage = true;
                                    _urlResource.ProperlySizeImages += 1;
                                }
                                if (resource.EncodingImageSaving > 4.096M)
                                {
                                    _urlResource.EfficientlyEncodeImages += 1;
                                }

                                // The request's start time decides whether the timing-gated
                                // lazy-loading check or the ungated one below applies.
                                var networkRequestRecord = resource?.ChromeRequestEntry?.NetworkRequestRecord;

                                bool checkedImage = false;
                                if (networkRequestRecord?.RequestStartMs is double requestStartMs)
                                {
                                    // Images with a loading attribute of lazy or eager are left
                                    // out, since they already declare their loading behaviour.
                                    if (resource.Loading.IsNullOrEmpty() ||
                                        !resource.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) &&
                                        !resource.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase))
                                    {
                                        checkedImage = true;
                                        // The cutoff is 50 ms before the last long task begins.
                                        // With LastLongTaskStartTime 1200, the cutoff is 1150: a
                                        // request starting at 1100 is checked, while one at 1180
                                        // is skipped and, because checkedImage is already true, is
                                        // not checked below either.
                                        var blockingTime = _crawledPage.LastLongTaskStartTime > 0
                                            ? _crawledPage.LastLongTaskStartTime - 50
                                            : double.MaxValue;
                                        if (requestStartMs < blockingTime)
                                        {
                                            CheckImageForLazyLoading(resource, networkRequestRecord);
                                        }
                                    }
                                }
                                // Runs only when no start time was available, checking the image
                                // without any timing gate.
                                if (!checkedImage)
                                {
                                    if (resource.Loading.IsNullOrEmpty() ||
                                        (!resource.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) &&
                                        !resource.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        CheckImageForLazyLoading(resource, null);
                                    }
                                }

                                // Format savings need a positive pixel count and a known byte
                                // total. Any content type other than GIF, JPEG or PNG adds
                                // nothing.
                                if (resource.Image.TotalPixels > 0 && resource.TotalBytes != null)
                                {
                                    switch (resource.ContentType)
                                    {
                                        case "image/gif":
                                            if (resource.TotalBytes > inefficiencySaving)
                                            {
                                                decimal reconstructedBytes =
                                     Convert.ToDecimal(resource.TotalBytes, CultureInfo.InvariantCulture);
                                                // The estimated saving rate grows with the logarithm
                                                // of the size. For a TotalBytes of 200000, log10 is
                                                // about 5.301, so 29.1 × 5.301 − 100.7 ≈ 53.56,
                                                // which rounds to 54 and gives a rate of 0.54.
                                                decimal dynamicAvifContentRateEstimate =
                                                    Convert.ToDecimal(Math.Round(29.1 *
                                                        Math.Log10(Convert.ToDouble(reconstructedBytes)) -
                                                        100.7) / 100);
                                                // Continuing that example, 200000 × 0.54 = 108000,
                                                // rounded away from zero and then converted by
                                                // ToKilobytes, is both stored on the image and added
                                                // to the page total.
                                                resource.EfficientAnimatedContentSavings = Convert.ToDecimal(
                                                   Math.Round(reconstructedBytes * dynamicAvifContentRateEstimate, 0, MidpointRounding.AwayFromZero).ToKilobytes());
                                                _urlResource.EfficientAnimatedContentSavings =
                                                    _urlResource.EfficientAnimatedContentSavings +
                                                    resource.EfficientAnimatedContentSavings.Value;
                                            }
                                            break;
                                        case "image/jpeg":
                                        case "image/png":
                                            if (resource.Image.NaturalHeight > 0 && resource.Image.NaturalWidth > 0)
                                            {
                                                // The next-gen estimate is 0.2 per pixel. For 500000
                                                // pixels, bytesSaved is 100000, and the image is
                                                // flagged only if TotalBytes is at least 108192,
                                                // which is the estimate plus an 8192 margin.
                                                var bytesSaved = Math.Round(resource.Image.TotalPixels * 0.2, 1, MidpointRounding.AwayFromZero);
                                                if (Convert.ToDouble(resource.TotalBytes,
                                                   CultureInfo.InvariantCulture) >= bytesSaved + 8192)
                                                {
                                                    resource.NextGenFormatSaving = bytesSaved.ToKilobytes();
                                                    _urlResource.NextGenFormatSaving =
                                                        _urlResource.NextGenFormatSaving +
                                                        resource.NextGenFormatSaving;
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// SVG content always passes. For other images, the displayed area at the device scale
        /// factor is compared with the natural area, and the share of transfer size that goes
        /// unused must stay at or below 4096.
        /// </summary>
        private bool IsProperlySized(Resources.Resource resource)
        {
            if (!resource.ContentType.Contains("svg", StringComparison.OrdinalIgnoreCase))
            {
                if (resource.IsScaledImage == true)
                {
                    return false;
                }
                // The scale factor comes from the mobile or desktop crawl viewport, so the same
                // image can pass on one and fail on the other.
                var scalefactor = CrawlViewport.For(_configuration.IsMobile).DeviceScaleFactor;
                double displayedBytes =
                    Convert.ToDouble(resource.Image.DisplayHeight * scalefactor * (resource.Image.DisplayWidth * scalefactor));
                double actualBytes =
                    Convert.ToDouble(resource.Image.NaturalHeight) *
                    Convert.ToDouble(resource.Image.NaturalWidth);
                // Example: a 100×100 display at scale 2 gives 40000, and a natural size of 400×400
                // gives 160000, so waste is 0.75. A transfer size of 10000 then gives 7500, which
                // is above 4096 and fails. An image shown larger than its natural size gives
                // negative waste and passes.
                double wastePercentage = 1.0 - (displayedBytes / actualBytes);
                // A zero natural area makes the waste infinite or NaN, and in those cases this
                // comparison is false, so such images pass.
                if (Convert.ToDouble(resource.ChromeRequestEntry.TransferSize) * Convert.ToDouble(wastePercentage) >
                   4096)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Marks an image to defer offscreen, and counts it on the page at most once, using either
        /// of two tests. The network record argument is not read.
        /// </summary>
        private void CheckImageForLazyLoading(Resource resource, NetworkRequestRecord networkRequestRecord)
        {
            if (resource.Image == null)
            {
                return;
            }
            if (resource.Image.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) || resource.Image.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Reset before the tests so that a result from an earlier run does not carry over.
            resource.DeferOffScreen = false;
            double totalImageBytes = Convert.ToDouble(resource.TotalBytes, CultureInfo.InvariantCulture) * 1024;
            // This is the share of the image that is not visible: 1 means fully offscreen. A zero
            // pixel total is treated as fully offscreen.
            double VisibilityRatio = resource.Image.TotalPixels == 0 ? 1 : 1 - (resource.Image.VisiblePixels / resource.Image.TotalPixels);
            double UnNeededBytes = Math.Round(totalImageBytes * VisibilityRatio, 0, MidpointRounding.AwayFromZero);
            // First test, by bytes: a TotalBytes of 10 becomes 10240, and at a ratio of 1 all
            // 10240 bytes are unneeded, which passes the 2048 threshold.
            if (UnNeededBytes >= 2048)
            {
                resource.DeferOffScreen = true;
                _urlResource.DeferOffscreenImages += 1;
            }
            double LoadPercentage = 100 * VisibilityRatio;
            // Second test, by share, for small images: a TotalBytes of 1 with a ratio of 0.8 gives
            // only 819 unneeded bytes, but a 80 percent load share still flags it. The
            // DeferOffScreen guard stops a double count.
            if (resource.DeferOffScreen == false && LoadPercentage >= 75)
            {
                resource.DeferOffScreen = true;
                _urlResource.DeferOffscreenImages += 1;
            }
        }


        /// <summary>
        /// Counts internal static assets that were downloaded with an OK status, are not marked
        /// no-cache, and have a missing or non-positive cache policy. External resources and failed
        /// requests are never counted.
        /// </summary>
        private void EfficientCachePolicy()
        {
            _urlResource.ServeStaticAssetsWithAnEfficientCachePolicy = 0;
            foreach (var resource in _urlResource.Resources)
            {
                var status = resource.ChromeRequestEntry?.StatusCode;
                if (resource.IsInternal == true)
                {
                    if (resource.Downloaded == true && status.HasValue && status.Value.IsOk())
                    {
                        if (resource.Source != null)
                            switch (resource.Source)
                            {
                                case UriSource.ImageTag:
                                case UriSource.AMPImageTag:
                                case UriSource.StyleSheet:
                                case UriSource.StyleSheetImage:
                                case UriSource.Javascript:
                                case UriSource.PictureTag:
                                case UriSource.PluginTag:
                                case UriSource.FontLink:
                                case UriSource.ImageSrcSet:
                                case UriSource.PictureSrcSet:
                                case UriSource.ScriptImage:
                                    // A Cache-Control header containing no-cache, in any letter
                                    // case, excludes the asset from the count, whatever its cache
                                    // policy.
                                    if (resource.CacheControl.IsNullOrEmpty() || !resource.CacheControl.Contains("no-cache", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (resource.CachePolicy == null ||
                                            resource.CachePolicy <= 0)
                                        {
                                            _urlResource.ServeStaticAssetsWithAnEfficientCachePolicy = _urlResource.ServeStaticAssetsWithAnEfficientCachePolicy + 1;
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                    }
                }
            }
        }


        /// <summary>
        /// Sums the request durations of stylesheets and scripts whose requests finished sending by
        /// first contentful paint and took at least 50 ms. Each resource's own saving is reset to 0
        /// first, so skipped resources keep 0.
        /// </summary>
        private void EliminateRenderBlockingResources()
        {
            _urlResource.RenderBlockingSavings = 0;
            foreach (var resource in _urlResource.Resources)
            {
                if (resource.Source != null)
                    switch (resource.Source)
                    {
                        case UriSource.StyleSheet:
                        case UriSource.Javascript:
                            resource.PotentialRenderBlockingSavings = 0;
                            var networkRequestRecord = resource?.ChromeRequestEntry?.NetworkRequestRecord;
                            if (networkRequestRecord != null)
                            {
                                // A request still sending after first contentful paint cannot have
                                // blocked it. The continue skips the rest of this resource.
                                if (networkRequestRecord.SendEnd > _crawledPage.FirstContentfulPaint)
                                {
                                    continue;
                                }
                                if (networkRequestRecord.TotalDurationMs < 50)
                                {
                                    continue;
                                }
                                // The whole request duration counts as the saving. Each value is
                                // rounded away from zero before it is added to the page total, so
                                // 123.5 adds 124.
                                resource.PotentialRenderBlockingSavings = networkRequestRecord.TotalDurationMs;
                                if (resource.PotentialRenderBlockingSavings != null)
                                {
                                    _urlResource.RenderBlockingSavings = _urlResource.RenderBlockingSavings +
                                                                         (int)Math.Round(resource.PotentialRenderBlockingSavings.Value,
                                                                             0,
                                                                             MidpointRounding.AwayFromZero);
                                }
                            }
                            break;
                        default:
                            break;
                    }
            }
        }

        /// <summary>
        /// A null IsMinified means the resource was not assessed, so it is not counted. Only CSS
        /// and JavaScript that were explicitly found not minified add to the totals.
        /// </summary>
        private void MinifyCssAndJs(IEnumerable<UrlResource> urlResources)
        {
            _urlResource.UnMinifiedCss = 0;
            _urlResource.UnMinifiedJs = 0;
            foreach (var urlResource in urlResources)
            {
                if (urlResource.IsMinified != null)
                {
                    if (urlResource.IsMinified == false)
                    {
                        if (urlResource.ContentType != null)
                            switch (urlResource.ContentType)
                            {
                                case ContentType.CSS:
                                    _urlResource.UnMinifiedCss += 1;
                                    break;
                                case ContentType.Javascript:
                                    _urlResource.UnMinifiedJs += 1;
                                    break;
                                default:
                                    break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Adds up the pass and fail counts already stored on each resource whose content type
        /// contains css, with missing counts treated as 0. Unlike the other steps, it reads the
        /// crawled page's resource list.
        /// </summary>
        private void EnsureTextRemainsVisibleDuringWebFontLoad()
        {

            _urlResource.PassedFontDisplayUrls = 0;
            _urlResource.FailedFontDisplayUrls = 0;

            foreach (var resource in _crawledPage.Resources)
            {
                if (resource.ContentType.Contains("css", StringComparison.OrdinalIgnoreCase))
                {
                    _urlResource.PassedFontDisplayUrls += resource.PassedFontDisplayUrls ?? 0;
                    _urlResource.FailedFontDisplayUrls += resource.FailedFontDisplayUrls ?? 0;
                }
            }
        }

        /// <summary>
        /// Finds the first browser image whose source ends with the given src and whose alt text
        /// and class names match exactly, then applies the dimension rules. An image with empty alt
        /// text or empty class names can never match, so such tags are judged without browser data.
        /// </summary>
        public static bool IsImageMissingDimensions(string srcAttribute, string widthAttribute, string heightAttribute, string styleAttribute, string altAttribute, string classAttribute, List<ChromeImage> images = null)
        {
            ChromeImage matchingImage = null;
            string alt = !string.IsNullOrEmpty(altAttribute) ? altAttribute : string.Empty;
            string classNames = !string.IsNullOrEmpty(classAttribute) ? classAttribute : string.Empty;
            if (images != null && images.Count > 0)
            {
                matchingImage = images.Find((ChromeImage img) =>
                    !string.IsNullOrEmpty(img.Src) && img.Src.EndsWith(srcAttribute, StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(img.AltText) && img.AltText.Equals(alt, StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(img.ClassNames) && img.ClassNames.Equals(classNames, StringComparison.Ordinal));
            }

            return IsImageMissingDimensions(widthAttribute, heightAttribute, styleAttribute, matchingImage);
        }

        /// <summary>
        /// With no browser image, there is no hidden or offscreen exemption and no aspect-ratio
        /// flag, so the result comes from the attributes alone.
        /// </summary>
        public static bool IsImageMissingDimensions(string widthAttribute, string heightAttribute, string styleAttribute, ChromeImage chromeImage = null)
        {
            bool? hasAspectRatio = null;
            if (null != chromeImage)
            {
                // Hidden or offscreen images never count as missing dimensions.
                if (chromeImage.IsHidden || chromeImage.OffScreen)
                {
                    return false;
                }

                hasAspectRatio = chromeImage.HasAspectRatio;
            }
            // A value of -1 is treated as an absent attribute, for both width and height.
            if (!string.IsNullOrEmpty(widthAttribute) &&
          string.Equals(widthAttribute, "-1", StringComparison.OrdinalIgnoreCase))
            {
                widthAttribute = string.Empty;
            }
            if (!string.IsNullOrEmpty(heightAttribute) &&
                string.Equals(heightAttribute, "-1", StringComparison.OrdinalIgnoreCase))
            {
                heightAttribute = string.Empty;
            }
            bool hasWidth = !string.IsNullOrEmpty(widthAttribute);
            bool hasHeight = !string.IsNullOrEmpty(heightAttribute);
            bool hasStyle = !string.IsNullOrEmpty(styleAttribute);
            // With no width, height or style at all, the image is missing dimensions.
            if (hasWidth || hasHeight || hasStyle)
            {
                var trimmedWidth = widthAttribute?.Trim();
                var trimmedHeight = heightAttribute?.Trim();
                var trimmedStyle = styleAttribute?.Trim();
                // A style alone, or whitespace-only width and height, still counts as missing,
                // even when the style sets an aspect ratio.
                if (string.IsNullOrEmpty(trimmedHeight) && string.IsNullOrEmpty(trimmedWidth))
                {
                    return true;
                }
                // A width or height of 0 or 1 makes the image exempt and returns false.
                if (
                    string.Equals(trimmedWidth, "1", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmedHeight, "1", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmedWidth, "0", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmedHeight, "0", StringComparison.OrdinalIgnoreCase)
                )
                {
                    return false;
                }

                // Exactly one dimension is enough only with an aspect ratio, either from the
                // browser flag or from an aspect-ratio style. For example, width 300 with style
                // aspect-ratio: 16/9 passes, while width 300 alone fails.
                if ((string.IsNullOrEmpty(trimmedWidth) || string.IsNullOrEmpty(trimmedHeight)) &&
                    (!hasAspectRatio.HasValue || !hasAspectRatio.GetValueOrDefault()) &&
                    (string.IsNullOrEmpty(trimmedStyle) || !trimmedStyle.Contains("aspect-ratio", StringComparison.OrdinalIgnoreCase))
                    )
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Threshold compared with each script's or stylesheet's WastedBytes in RemoveUnusedCode.
        /// Values equal to it are not counted.
        /// </summary>
        private const decimal IGNORE_UNUSED_CODE_BYTES = 2.048M;
    }
}
