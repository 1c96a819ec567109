using System;
using System.Linq;
using CsQuery;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Mobile
{
    /// <summary>
    /// Records viewport findings on a UrlResource. ViewportError keeps only the first problem
    /// found, in check order: width, initial-scale, user-scalable, maximum-scale, minimum-scale.
    /// </summary>
    internal class MobileFriendlyAudit
    {
        // <head> tags - viewport
        private void Viewport(CrawledPage crawledPage, UrlResource urlResource)
        {
            var viewports = crawledPage.RenderedDom.Select("head meta[name='viewport']");

            urlResource.MissingViewport = viewports.Length == 0;

            if (urlResource.MissingViewport == true)
            {
                return;
            }

            // Spaces are stripped and the text lowered, so "Width = Device-Width" matches the
            // "width=" and "device-width" checks below. Only the first viewport tag is read.
            var viewportContent = viewports[0].GetAttribute("content")?.Replace(" ", string.Empty).ToLower();

            // A tag that has no content, or only whitespace, counts the same as no tag at all.
            // None of the other viewport fields are set in that case.
            if (string.IsNullOrWhiteSpace(viewportContent))
            {
                urlResource.MissingViewport = true;
                return;
            }

            // Duplicates are flagged only after content is confirmed, so a page whose first tag is
            // empty reports MissingViewport and not HasMultipleViewports.
            if (viewports.Length > 1)
            {
                urlResource.HasMultipleViewports = true;
            }

            #region Viewport > Content

            // Example: "width=device-width,initial-scale=1," splits into two settings, and the
            // trailing empty entry is dropped.
            var viewportSettings = viewportContent.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);

            var viewportWidth =
                viewportSettings.FirstOrDefault(s =>
                    s.StartsWith("width=")); // If absent, the viewport will be the size of a desktop browser window. For mobile pages, this should always be set to device-width, which means "as wide as the device in device-independent pixels (which will resize depending on the device it's being displayed on)".
            if (string.IsNullOrWhiteSpace(viewportWidth))
            {
                urlResource.ViewportWidth = ViewportError.WidthMissing;
                // This guard sets ViewportError only when no earlier check has set it, which keeps
                // the first error found. The same guard repeats for each setting below.
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.WidthMissing;
                }
            }
            else if (viewportWidth.IndexOf("device-width", StringComparison.Ordinal) == -1)
            {
                // A fixed width such as "width=600" lands here. The per-field value is WidthSet,
                // but the overall error recorded is WidthMissing.
                urlResource.ViewportWidth = ViewportError.WidthSet;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.WidthMissing;
                }
            }
            else if (viewportWidth.IndexOf("device-width", StringComparison.Ordinal) > -1)
            {
                urlResource.ViewportWidth = ViewportError.DeviceWidth;
            }

            var viewportInitialScale =
                viewportSettings.FirstOrDefault(s =>
                    s.StartsWith("initial-scale=")); // If absent, zoom will be set by the browser. This can interfere with the width=device-width setting when the browser makes its own decisions about initial scale, so explictitly setting the initial scale is important.
            if (string.IsNullOrWhiteSpace(viewportInitialScale))
            {
                urlResource.ViewportInitialScale = ViewportError.InitialScaleMissing;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.InitialScaleMissing;
                }
            }
            else if (viewportInitialScale.IndexOf("=1", StringComparison.Ordinal) == -1)
            {
                urlResource.ViewportInitialScale = ViewportError.InitialScaleSet;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.InitialScaleSet;
                }
            }

            var viewportUserScalable =
                viewportSettings.FirstOrDefault(s =>
                    s.StartsWith("user-scalable=")); // Setting this to no will prevent users from being able to zoom/pinch to enlarge.
            if (!string.IsNullOrWhiteSpace(viewportUserScalable))
            {
                // Both "=0" and "=no" count as disabling zoom. Any other value, such as "yes",
                // leaves the user-scalable fields unset.
                if (viewportUserScalable.IndexOf("=0", StringComparison.Ordinal) > -1 ||
                    viewportUserScalable.IndexOf("=no", StringComparison.Ordinal) > -1)
                {
                    urlResource.ViewportUserScalable = ViewportError.UserScalableSet;
                    if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                    {
                        urlResource.ViewportError = ViewportError.UserScalableSet;
                    }
                }
            }

            var viewportMaximumScale =
                viewportSettings.FirstOrDefault(s =>
                    s.StartsWith("maximum-scale=")); // Setting a maximum-scale will prevent users from being able to enlarge beyond it.
            // The presence of the setting is enough to flag it; its value is never read.
            if (!string.IsNullOrWhiteSpace(viewportMaximumScale))
            {
                urlResource.ViewportMaximumScale = ViewportError.MaximumScaleSet;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.MaximumScaleSet;
                }
            }

            var viewportMinimumScale =
                viewportSettings.FirstOrDefault(s =>
                    s.StartsWith("minimum-scale=")); // Setting a minimum-scale will prevent users from being able to shrink beyond it.
            if (!string.IsNullOrWhiteSpace(viewportMinimumScale))
            {
                urlResource.ViewportMinimumScale = ViewportError.MinimumScaleSet;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.MinimumScaleSet;
                }
            }

            #endregion
        }
    }
}
