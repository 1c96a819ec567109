/*
 * Analyze reads a crawled page's DOMs and records front-end findings on the given UrlResource,
 * returning at once when the page has no HTML. It first caches the children of the rendered head
 * element in a field, then runs the viewport check, which reads that field, and the doctype
 * lookup. Only for browser crawls does it copy browser-measured page stats and mark responses
 * whose raw HTML has no text elements. The viewport checks share one rule: ViewportError keeps the
 * first error found, since each later check writes it only while it is unset or None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Frontend;

public class FrontendAudit
{
    /// <summary>
    /// Children of the rendered head element; assigned only when a head element is found, so it
    /// keeps its value across calls otherwise.
    /// </summary>
    private IHtmlCollection<IElement> _headElements;

    public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource)
    {
        if (!crawledPage.Data.HasHtml)
        {
            return;
        }

        // RenderedDom can be null, in which case the field is not assigned.
        var headElement = crawledPage.RenderedDom?.QuerySelector("head");
        if (headElement != null)
        {
            _headElements = headElement.Children;
        }

        Viewport(crawledPage, urlResource);
        Resources(crawledPage, urlResource);

        // As we're only using stats from the browser *response* we should only bind the stats when it is also the crawler type
        if (configuration.CrawlerType == CrawlerType.Browser)
        {
            BindChromeStats(crawledPage, urlResource);

            // Because this is the same website crawl, we can set the HtmlResponseContainsContent property
            var bodyElements = crawledPage.ResponseDom?.QuerySelectorAll("p,h1,h2,h3,li");
            // The result is null when there is no response DOM; an empty collection means none of
            // the selectors matched. The property is only ever set to false here.
            if (bodyElements is null or { Length: 0 })
            {
                urlResource.HtmlResponseContainsContent = false;
            }
        }
    }

    private static void Resources(CrawledPage crawledPage, UrlResource urlResource)
    {
        // Uses the rendered DOM when present and falls back to the raw response DOM; DocType ends
        // up null when neither has a doctype.
        var doc = crawledPage.RenderedDom ?? crawledPage.ResponseDom;
        urlResource.DocType = doc?.Document?.Doctype?.Name;
    }

    private static void BindChromeStats(CrawledPage crawledPage, UrlResource urlResource)
    {
        // Each stat is copied only when measured, so a missing measurement never clears a value
        // already on the resource.
        if (crawledPage.BodyFontSize.HasValue)
        {
            urlResource.BaseFontSize = crawledPage.BodyFontSize;
        }

        if (crawledPage.ContentSizesToViewport.HasValue)
        {
            urlResource.SizeContentToViewport = crawledPage.ContentSizesToViewport!.Value;
        }

        if (crawledPage.TapTargetsTooSmall.HasValue)
        {
            // We only overwrite the tap targets setting if there isn't an existing reason (i.e. viewport problems that can't be measured with puppeteer)
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.TapTargetsTooSmall = crawledPage.TapTargetsTooSmall.Value;
            }
        }

        if (crawledPage.TotalNodes.HasValue)
        {
            urlResource.TotalNodes = crawledPage.TotalNodes;
        }

        if (crawledPage.MaxNodeDepth.HasValue)
        {
            urlResource.MaxNodeDepth = crawledPage.MaxNodeDepth;
        }

        if (crawledPage.MaxNodeWidth.HasValue)
        {
            urlResource.MaxNodeWidth = crawledPage.MaxNodeWidth;
        }
    }

    private void Viewport(CrawledPage crawledPage, UrlResource urlResource)
    {
        // Without a rendered DOM or any head children, the page counts as missing a viewport and
        // no further checks run.
        if (crawledPage.RenderedDom == null || !_headElements.HasItems())
        {
            urlResource.MissingViewport = true;
            return;
        }

        // The trailing i makes the match on the name value case-insensitive, so name="Viewport" is
        // also found.
        var viewportMeta = crawledPage.RenderedDom.QuerySelectorAll($"head meta[{"name"}='viewport' i]");
        urlResource.MissingViewport = (viewportMeta.Length == 0);
        if (urlResource.MissingViewport.GetValueOrDefault())
        {
            return;
        }

        // Only the first matching tag is read; spaces are removed and the text lowercased, so
        // "width = device-width, Initial-Scale=1" becomes "width=device-width,initial-scale=1".
        var viewport = viewportMeta[0].GetAttribute("content")?.Replace(" ", string.Empty).ToLower();

        // A tag whose content is absent or only spaces is treated the same as having no tag.
        if (viewport.IsNullOrWhiteSpace())
        {
            urlResource.MissingViewport = true;
            return;
        }

        // Duplicates are flagged only after the first tag is found to have usable content.
        if (viewportMeta.Length > 1)
        {
            urlResource.HasMultipleViewports = true;
        }

        // RemoveEmptyEntries drops the empty piece left by a trailing comma such as
        // "width=device-width,".
        var viewports = viewport.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

        // Matching on the prefix with its "=" means only an entry named exactly width is picked;
        // if it appears twice, the first one wins.
        var width = viewports.FirstOrDefault(s => s.StartsWith("width=", StringComparison.Ordinal));
        if (width.IsNullOrWhiteSpace())
        {
            // Reached for content such as "initial-scale=1", which has no width entry at all.
            urlResource.ViewportWidth = ViewportError.WidthMissing;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.ViewportError = ViewportError.WidthMissing;
            }
        }
        else if (!width.Contains("device-width"))
        {
            //viewport width has been set, but is not 'device-width'
            urlResource.ViewportWidth = ViewportError.WidthSet;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                //only really need the width error for desktop use
                urlResource.ViewportError = ViewportError.WidthMissing;
            }
        }
        else if (width.IndexOf("device-width", StringComparison.Ordinal) > -1)
        {
            // For example "width=device-width"; this case records no error.
            urlResource.ViewportWidth = ViewportError.DeviceWidth;
        }

        var initialScale = viewports.FirstOrDefault(s => s.StartsWith("initial-scale=", StringComparison.Ordinal));
        if (initialScale.IsNullOrWhiteSpace())
        {
            urlResource.ViewportInitialScale = ViewportError.InitialScaleMissing;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.ViewportError = ViewportError.InitialScaleMissing;
            }
        }
        else if (!initialScale.Contains("=1"))
        {
            // Reached when the entry lacks "=1", e.g. "initial-scale=0.5"; "initial-scale=1.0"
            // contains it and records nothing.
            urlResource.ViewportInitialScale = ViewportError.InitialScaleSet;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.ViewportError = ViewportError.InitialScaleSet;
            }
        }

        var userScalable = viewports.FirstOrDefault(s => s.StartsWith("user-scalable=", StringComparison.Ordinal));
        if (!userScalable.IsNullOrWhiteSpace())
        {
            // "user-scalable=0" and "user-scalable=no" are flagged; "user-scalable=yes" leaves
            // everything unset.
            if ((userScalable.IndexOf("=0", StringComparison.Ordinal) > -1) || (userScalable.IndexOf("=no", StringComparison.Ordinal) > -1))
            {
                urlResource.ViewportUserScalable = ViewportError.UserScalableSet;
                if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
                {
                    urlResource.ViewportError = ViewportError.UserScalableSet;
                }
            }
        }

        var maximumScale = viewports.FirstOrDefault(s => s.StartsWith("maximum-scale=", StringComparison.Ordinal));
        if (!maximumScale.IsNullOrWhiteSpace())
        {
            // Any maximum-scale entry is flagged whatever its value.
            urlResource.ViewportMaximumScale = ViewportError.MaximumScaleSet;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.ViewportError = ViewportError.MaximumScaleSet;
            }
        }

        var minimumScale = viewports.FirstOrDefault(s => s.StartsWith("minimum-scale=", StringComparison.Ordinal));
        if (!minimumScale.IsNullOrWhiteSpace())
        {
            // Like maximum-scale, its mere presence is flagged; this is the last check, so its
            // error is kept only if no earlier check recorded one.
            urlResource.ViewportMinimumScale = ViewportError.MinimumScaleSet;
            if (!urlResource.ViewportError.HasValue || urlResource.ViewportError == ViewportError.None)
            {
                urlResource.ViewportError = ViewportError.MinimumScaleSet;
            }
        }
    }
}
