using System;
using System.Globalization;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;

using CoreResource = Dalrotix.Core.WebsiteAuditor.Resources.Resource;

namespace Dalrotix.Core.Lighthouse.Insights
{
    /// <summary>
    /// Calculates image delivery optimization estimates.
    /// </summary>
    internal static class ImageDeliveryInsight
    {
        // Convert the pixels per byte to bytes per pixel
        internal const double TargetBytesPerPixel = 1.0 / 6;

        // Require at least 4K savings to report a saving
        internal const long MinimumSavingsBytes = 4 * 1024L;

        // Only recommend gif to video format conversion for gifs over 100k
        internal const long GifSizeThresholdBytes = 100 * 1024L;

        // Only recommend responsive image sizes if they're at least 12kb of wasted bytes.
        internal const long ResponsiveBreakpointsThresholdBytes = 12 * 1024L;

        private static void CheckImageForLazyLoading(UrlResource urlResource, CoreResource resource)
        {
            if (resource.Image == null) return;

            // An explicit lazy or eager loading attribute ends the check here, and DeferOffScreen
            // keeps whatever value it had.
            if (resource.Image.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) ||
                resource.Image.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase)) return;

            // Set the default to false, we'll update it in the logic below if it should be true
            resource.DeferOffScreen = false;

            // Bytes for resource and off screen percent
            var bytes = Convert.ToDouble(resource.TotalBytes, CultureInfo.InvariantCulture) * 1024;
            // An image with no total pixels counts as fully off screen (1), so its whole byte size
            // goes into the check below.
            var percentOffScreen = resource.Image.TotalPixels == 0
                ? 1
                : (1 - (resource.Image.VisiblePixels / resource.Image.TotalPixels));

            // Flags the image when its off-screen share of bytes, rounded, is at least 2048.
            // TotalBytes is scaled by 1024, so it is read as kilobytes. For example, 10 KB with
            // 25% off screen is 10240 * 0.25 = 2560, which is flagged.
            if (Math.Round(bytes * percentOffScreen, 0, MidpointRounding.AwayFromZero) >= 2048)
            {
                resource.DeferOffScreen = true;

                urlResource.DeferOffscreenImages++;
            }

            // Additional check to see whether the image is simply just really far below the fold
            var percentOffScreenTotal = 100 * percentOffScreen;
            // This runs only when the byte check did not flag the image, so one call adds at most
            // one to DeferOffscreenImages. An image 75% or more off screen is flagged even when it
            // is small.
            if (resource.DeferOffScreen == false && percentOffScreenTotal >= 75)
            {
                resource.DeferOffScreen = true;

                urlResource.DeferOffscreenImages++;
            }
        }

        internal static void Apply(CrawledPage? crawledPage, UrlResource? urlResource, bool isMobile)
        {
            // Totals are reset first because every check below adds to them; without this, a
            // repeated Apply would double the counts.
            urlResource.DeferOffscreenImages = 0;
            urlResource.ProperlySizeImages = 0;
            urlResource.NextGenFormatSaving = 0;
            urlResource.EfficientlyEncodeImages = 0;
            urlResource.EfficientAnimatedContentSavings = 0;
            urlResource.ImagesWithoutDimensions = 0;
            urlResource.ImageDeliveryWastedBytes = 0;

            // Image sizes
            foreach (var resource in urlResource.Resources)
            {
                if (resource == null) continue;

                // An exception skips only the rest of this resource. Counts and savings already
                // added for it stay in the totals.
                try
                {
                    // Image types that can produce image insights
                    var isValidImageType = resource.Source switch
                    {
                        UriSource.ImageTag => true,
                        UriSource.AMPImageTag => true,
                        UriSource.StyleSheetImage => true,
                        UriSource.PictureTag => true,
                        UriSource.ImageSrcSet => true,
                        UriSource.PictureSrcSet => true,
                        UriSource.ScriptImage => true,
                        _ => false
                    };

                    if (!isValidImageType)
                        continue;

                    if (resource.Image is null)
                        continue;

                    // Determine attribute dimensions as strings for the UnsizedImagesInsight check.
                    var attributeWidth = resource.AttributeWidth?.ToString(CultureInfo.InvariantCulture) ?? "";
                    var attributeHeight = resource.AttributeHeight?.ToString(CultureInfo.InvariantCulture) ?? "";

                    // Stylesheet images carry no width or height attributes, so they are left out
                    // of the unsized-image count.
                    if (resource.Source != UriSource.StyleSheetImage
                        && UnsizedImagesInsight.IsReported(resource.Image, attributeWidth, attributeHeight))
                    {
                        resource.MissingDimensions = true;
                        urlResource.ImagesWithoutDimensions = urlResource.ImagesWithoutDimensions + 1;
                    }

                    // Keep delivery estimates populated independently of the loading-audit results.
                    ApplyDelivery(urlResource, resource, isMobile);

                    // Check for lazy loading via the request start time (CDP).
                    // Only images requested before the page's last long task are checked.
                    var entry = resource?.ChromeRequestEntry;
                    var record = entry?.NetworkRequestRecord;

                    bool deferred = false;
                    var imageRequestStart = record?.RequestStartMs;
                    if (imageRequestStart.HasValue)
                    {
                        var loadTime = imageRequestStart.GetValueOrDefault();
                        if (resource.Loading.IsNullOrEmpty() || (!resource.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) && !resource.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase)))
                        {
                            deferred = true;
                            // Only requests that start more than 50 ms before the last long task
                            // starts are checked. When no long task was recorded, the threshold is
                            // infinite and every request qualifies.
                            var threshold = crawledPage.LastLongTaskStartTime > 0
                                ? crawledPage.LastLongTaskStartTime - 50
                                : double.MaxValue;

                            if (loadTime < threshold)
                            {
                                CheckImageForLazyLoading(urlResource, resource!);
                            }
                        }
                    }

                    // With no recorded request start, the image is still checked, but without the
                    // long-task threshold.
                    if (!deferred)
                    {
                        if (resource.Loading.IsNullOrEmpty() || (!resource.Loading.Equals("lazy", StringComparison.OrdinalIgnoreCase) && !resource.Loading.Equals("eager", StringComparison.OrdinalIgnoreCase)))
                        {
                            CheckImageForLazyLoading(urlResource, resource!);
                        }
                    }
                }
                catch (Exception)
                {
                    // pass - some extra data on the resource item is required in this method, if it's absent then we will just
                    // swallow the exception and not flag the image as deferred
                }
            }
        }

        /// <summary>
        /// Computes an image's delivery estimate and adds its findings to the
        /// resource and to the per-URL totals.
        /// </summary>
        private static void ApplyDelivery(UrlResource urlResource, CoreResource resource, bool isMobile)
        {
            var estimate = Evaluate(resource, isMobile);

            // Only a reported AdjustCompression finding feeds EncodingImageSaving.
            // ModernFormatOrCompression goes to NextGenFormatSaving below.
            var formatSavingKb = estimate is { Format: FormatOptimization.AdjustCompression, ReportsFormat: true }
                ? estimate.Value.FormatSavingBytes.ToKilobytes()
                : 0M;

            // EncodingImageSaving is written when the new value is positive, or when a stale
            // positive value must be reset to 0. A zero estimate leaves an unset or zero value
            // untouched.
            if (formatSavingKb > 0 || resource.EncodingImageSaving > 0)
            {
                resource.EncodingImageSaving = formatSavingKb;
            }

            if (estimate is null)
            {
                return;
            }

            var value = estimate.Value;

            if (value.ReportsFormat)
            {
                switch (value.Format)
                {
                    case FormatOptimization.AdjustCompression:
                        urlResource.EfficientlyEncodeImages =
                            urlResource.EfficientlyEncodeImages + 1;
                        break;

                    case FormatOptimization.ModernFormatOrCompression:
                        resource.NextGenFormatSaving = value.FormatSavingBytes.ToKilobytes();
                        urlResource.NextGenFormatSaving =
                            urlResource.NextGenFormatSaving + resource.NextGenFormatSaving;
                        break;

                    case FormatOptimization.VideoFormat:
                        resource.EfficientAnimatedContentSavings =
                            value.FormatSavingBytes.ToKilobytes();
                        urlResource.EfficientAnimatedContentSavings =
                            urlResource.EfficientAnimatedContentSavings +
                            resource.EfficientAnimatedContentSavings.Value;
                        break;
                }
            }

            if (value.ReportsResponsiveSize)
            {
                resource.IsScaledImage = true;
                resource.ResponsiveSizeSavingBytes = value.ResponsiveSavingBytes;
                urlResource.ProperlySizeImages = urlResource.ProperlySizeImages + 1;
            }

            // The combined saving is added once per image, whichever findings are reported. It
            // already avoids counting the format part twice.
            if (value.IsOptimizable)
            {
                resource.ImageDeliverySavingBytes = value.TotalSavingBytes;
                urlResource.ImageDeliveryWastedBytes =
                    urlResource.ImageDeliveryWastedBytes + value.TotalSavingBytes;
            }
        }

        /// <summary>
        /// An image's delivery estimate: the format finding with its saving, the
        /// responsive-size saving and the combined saving, all in bytes.
        /// </summary>
        internal readonly record struct Estimate(
            FormatOptimization Format,
            long FormatSavingBytes,
            long ResponsiveSavingBytes,
            long TotalSavingBytes)
        {
            /// <summary>
            /// Whether a format optimization applies and its saving exceeds the minimum.
            /// </summary>
            internal bool ReportsFormat =>
                Format != FormatOptimization.None && FormatSavingBytes > MinimumSavingsBytes;

            /// <summary>
            /// Whether the responsive-size saving exceeds the minimum.
            /// </summary>
            internal bool ReportsResponsiveSize => ResponsiveSavingBytes > MinimumSavingsBytes;

            /// <summary>
            /// Whether either finding is reported; the combined saving is then
            /// added to <c>UrlResource.ImageDeliveryWastedBytes</c>.
            /// </summary>
            internal bool IsOptimizable => ReportsFormat || ReportsResponsiveSize;
        }

        /// <summary>
        /// The format that would help an image, mirroring Lighthouse's
        /// image-optimization categories (modern format, efficient compression,
        /// animated image to video).
        /// </summary>
        internal enum FormatOptimization
        {
            /// <summary>No format optimization advised.</summary>
            None,

            /// <summary>The image is in a modern format but could be compressed further.</summary>
            AdjustCompression,

            /// <summary>The image could use a more compressed format.</summary>
            ModernFormatOrCompression,

            /// <summary>
            /// An animated image (a GIF) that a video format - for example MP4 or
            /// WebM - would serve in far less data.
            /// </summary>
            VideoFormat,
        }

        /// <summary>
        /// The fraction of a GIF's bytes that a video format would save, rounded
        /// to two decimal places.
        /// </summary>
        private static double GifPercentSavings(long decodedBodyBytes)
        {
            // Worked example: for 1,000,000 decoded bytes, log10 is 6, so 29.1 * 6 - 100.7 = 73.9,
            // which rounds to 74 and gives 0.74. At 102,400 bytes the result is about 45.1, giving
            // 0.45. Small inputs can give a negative fraction.
            return JsRound(29.1 * Math.Log10(decodedBodyBytes) - 100.7) / 100.0;
        }

        /// <summary>
        /// Evaluates a rendered image's delivery cost. Returns null when the image
        /// is excluded from audit - unpainted, or an SVG - or when its transferred
        /// size or pixel count cannot be determined.
        /// </summary>
        internal static Estimate? Evaluate(CoreResource resource, bool isMobile)
        {
            var image = resource.Image;
            if (image == null || IsSvg(resource.ContentType) || !IsPainted(image))
            {
                return null;
            }

            var imageBytes = ImageBytes(resource.ChromeRequestEntry);
            var filePixels = FilePixels(image);
            // A zero byte or pixel count returns null here. That keeps the divisions by filePixels
            // in the inner Evaluate away from zero.
            if (imageBytes <= 0 || filePixels <= 0)
            {
                return null;
            }

            var device = CrawlViewport.For(isMobile);

            var devicePixelRatio = device.DeviceScaleFactor;
            var (displayWidth, displayHeight) = LargestDisplaySize(image);
            // Displayed pixels are in device pixels. A 300x200 CSS box at scale factor 2 gives 600
            // * 400 = 240,000.
            var displayedPixels = displayWidth * devicePixelRatio
                * (displayHeight * devicePixelRatio);

            var isCss = image.IsCss ||
                resource.Source == UriSource.StyleSheetImage;

            var hadBreakpoints = image.HasSrcset == true ||
                image.IsPicture ||
                resource.Source is UriSource.ImageSrcSet or UriSource.PictureSrcSet;

            return Evaluate(
                resource.ContentType,
                imageBytes,
                DecodedBodyBytes(resource.ChromeRequestEntry, imageBytes),
                filePixels,
                displayedPixels,
                isCss,
                hadBreakpoints);
        }

        internal static long ImageBytes(long decodedBodyBytes, long contentLengthBytes)
        {
            if (decodedBodyBytes <= 0 || contentLengthBytes <= 0)
            {
                // When one source is missing, the other is used. When both are missing the result
                // is 0, and negative lengths never pass through.
                return decodedBodyBytes > 0 ? decodedBodyBytes : Math.Max(0, contentLengthBytes);
            }

            // When both sizes are known, the smaller one bounds the image size.
            return Math.Min(decodedBodyBytes, contentLengthBytes);
        }

        /// <summary>
        /// The image's transferred size from a capture entry: the decoded body size,
        /// or <c>entry.BodyLength</c> when none was recorded, bounded by the
        /// Content-Length header. 0 means "no body".
        /// </summary>
        internal static long ImageBytes(EntryItem? entry)
        {
            var decodedBodyBytes = entry?.TimingDecodedBodySize is > 0
                ? entry.TimingDecodedBodySize.Value
                : entry?.BodyLength ?? 0;

            string? contentLengthHeader = null;
            entry?.NetworkRequestRecord?.ResponseHeaders?.TryGetValue("Content-Length", out contentLengthHeader);

            var contentLengthBytes = ContentLength(contentLengthHeader);

            return ImageBytes(decodedBodyBytes, contentLengthBytes);
        }

        internal static long ContentLength(string? header)
        {
            // NumberStyles.None accepts digits only, so signs, spaces or separators give 0, the
            // same as an absent header.
            return long.TryParse(header, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        /// <summary>
        /// Estimates the format saving and the responsive-size saving of an image
        /// from its transferred size, file pixels and displayed pixels.
        /// </summary>
        internal static Estimate Evaluate(
            string mimeType,
            long imageBytes,
            long decodedBodyBytes,
            double filePixels,
            double displayedPixels,
            bool isCss,
            bool hadBreakpoints)
        {
            var mediaType = MediaType(mimeType);
            var format = FormatOptimization.None;
            var formatSavingBytes = 0L;

            if (mediaType.Equals("image/gif", StringComparison.Ordinal))
            {
                if (imageBytes > GifSizeThresholdBytes)
                {
                    format = FormatOptimization.VideoFormat;
                    formatSavingBytes = JsRound(imageBytes * GifPercentSavings(decodedBodyBytes));
                }
            }
            else if (imageBytes / filePixels > TargetBytesPerPixel)
            {
                // Below the target the image is as compressed as the audit goes,
                // so there is nothing further to report.
                format = mediaType.Equals("image/webp", StringComparison.Ordinal) ||
                    mediaType.Equals("image/avif", StringComparison.Ordinal)
                    ? FormatOptimization.AdjustCompression
                    : FormatOptimization.ModernFormatOrCompression;

                formatSavingBytes = imageBytes - JsRound(TargetBytesPerPixel * filePixels);
            }

            // A negative format saving, for example from a small GIF, counts as 0 toward the
            // total. The Estimate still carries the raw value, but ReportsFormat needs more than 4
            // KB, so a negative value is never reported.
            var formatSaving = Math.Max(0, formatSavingBytes);

            var totalSavingBytes = formatSaving;
            var responsiveSavingBytes = 0L;

            // Worked example: a file of 1,000,000 pixels shown at 250,000 wastes 0.75. For 100,000
            // bytes the responsive saving is 75,000. The total applies the ratio to the bytes left
            // after the format saving, so no byte is counted twice. CSS images never get a
            // responsive saving.
            var wastedRatio = 1 - displayedPixels / filePixels;
            if (wastedRatio > 0 && !isCss)
            {
                var scaledSaving = JsRound(wastedRatio * imageBytes);
                // Images that already offer breakpoints must waste more than 12 KB before the
                // responsive saving counts. Images without breakpoints count at any positive
                // waste.
                if (!hadBreakpoints || scaledSaving > ResponsiveBreakpointsThresholdBytes)
                {
                    totalSavingBytes += JsRound(wastedRatio * (imageBytes - formatSaving));
                    responsiveSavingBytes = scaledSaving;
                }
            }

            return new Estimate(format, formatSavingBytes, responsiveSavingBytes, totalSavingBytes);
        }

        /// <summary>
        /// Gets the image bytes a format optimization could save, or null when no
        /// reported format finding applies. <c>adjustCompressionOnly</c> limits the
        /// result to images already in a modern format.
        /// </summary>
        /// <param name="mimeType">The image MIME type.</param>
        /// <param name="image">The image capture, or null when none was produced.</param>
        /// <param name="imageBytes">The transferred image size in bytes.</param>
        /// <param name="adjustCompressionOnly">
        /// Whether to only consider formats that trigger the
        /// <see cref="UrlResource.EfficientlyEncodeImages"/> count.
        /// </param>
        internal static long? BytesPerPixelSavingBytes(
            string mimeType,
            ChromeImage? image,
            long imageBytes,
            bool adjustCompressionOnly)
        {
            if (image == null || IsSvg(mimeType))
            {
                return null;
            }

            var filePixels = FilePixels(image);
            if (imageBytes <= 0 || filePixels <= 0)
            {
                return null;
            }

            // The whole image is on screen, so no responsive sizing
            // is involved: only the format finding.
            var estimate = Evaluate(
                mimeType,
                imageBytes,
                imageBytes,
                filePixels,
                filePixels,
                isCss: false,
                hadBreakpoints: false);

            // A value comes back only for a reported finding, with a saving above 4 KB.
            // VideoFormat and None always give null.
            var bytes =
                estimate.Format == FormatOptimization.AdjustCompression ||
                (!adjustCompressionOnly &&
                    estimate.Format == FormatOptimization.ModernFormatOrCompression)
                    ? estimate.ReportsFormat ? estimate.FormatSavingBytes : (long?)null
                    : null;

            return bytes;
        }

        /// <summary>The image file's pixel count: its file dimensions, else its natural size.</summary>
        internal static double FilePixels(ChromeImage image)
        {
            // File dimensions are used only when both are positive, for example 800x600 gives
            // 480,000. Otherwise the natural size is used, which can be 0 and then makes the
            // callers return null.
            return image != null && image.FileWidth is > 0 and var fileWidth
                && image.FileHeight is > 0 and var fileHeight
                ? ((double)(int)fileWidth * (int)fileHeight)
                : ((double)image.NaturalWidth * image.NaturalHeight);
        }

        /// <summary>
        /// The largest display width/height: the largest recorded size when it covers
        /// more pixels than the current display size.
        /// </summary>
        internal static (double Width, double Height) LargestDisplaySize(ChromeImage image)
        {
            // The largest recorded size wins only with a strictly larger area and both sides
            // present. On a tie, the current display size is kept.
            var (width, height) = image is { LargestDisplayWidth: not null, LargestDisplayHeight: not null }
                && (double)image.LargestDisplayWidth.Value * image.LargestDisplayHeight.Value
                    > (double)image.DisplayWidth * image.DisplayHeight
                    ? (image.LargestDisplayWidth.Value, image.LargestDisplayHeight.Value)
                    : (image.DisplayWidth, image.DisplayHeight);

            return ((double)width, (double)height);
        }

        private static bool IsPainted(ChromeImage image)
        {
            return !image.IsHidden &&
                image.DisplayWidth > 0 &&
                image.DisplayHeight > 0;
        }

        private static bool IsSvg(string mimeType)
        {
            return MediaType(mimeType).Equals("image/svg+xml", StringComparison.Ordinal);
        }

        private static long DecodedBodyBytes(EntryItem? entry, long imageBytes)
        {
            // Only a missing timing value falls back to the image size. A recorded 0 is passed
            // through as is.
            return entry?.TimingDecodedBodySize ?? imageBytes;
        }

        /// <summary>
        /// A JS-style round: the closest integer, ties toward positive infinity,
        /// matching JavaScript's <c>Math.round</c> and avoiding .NET's
        /// <c>MidpointRounding.ToEven</c> disagreeing on .5 values.
        /// </summary>
        private static long JsRound(double value)
        {
            // Ties round up: 2.5 gives 3 and -2.5 gives -2.
            return (long)Math.Floor(value + 0.5);
        }

        private static string MediaType(string? mimeType)
        {
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                return string.Empty;
            }

            // Parameters are dropped and the type is lowercased, so "Image/PNG; q=1" compares as
            // "image/png".
            var parameterStart = mimeType.IndexOf(';', StringComparison.Ordinal);
            var mediaType = parameterStart < 0 ? mimeType : mimeType[..parameterStart];

            return mediaType.Trim().ToLowerInvariant();
        }
    }
}
