/*
 * Decides whether a page rendered under mobile emulation declares a viewport that yields a
 * mobile-width layout, and records the negated answer on the URL resource. Apply gates on the
 * crawl state and picks the effective viewport text, then IsMobileOptimized parses that text into
 * a ViewportDescription, accepts a few common declarations directly, and otherwise resolves the
 * description against the window size into a layout width and scale bounds. Unset and
 * extend-to-zoom values travel through the float arithmetic as the negative sentinels below, and
 * CompareIgnoringAuto treats an unset operand as absent. Non-mobile crawls always count as
 * optimised.
 */
using System.Buffers;
using System.Globalization;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Decides whether a mobile URL's rendered viewport configuration resolves to a mobile-sized layout
/// whose content fits within the crawl viewport.
/// </summary>
public static class ViewportInsight
{
    /// <summary>
    /// Unset marker. Parsed zooms are clamped to 0.1–10 and parsed lengths to 1–10000, so neither
    /// sentinel can collide with a real value.
    /// </summary>
    private const float ValueAuto = -1;
    /// <summary>
    /// Marks a length that is filled from the window size divided by the zoom during Resolve; it
    /// must differ from ValueAuto because the two resolve differently.
    /// </summary>
    private const float ValueExtendToZoom = -10;
    /// <summary>
    /// Tolerance on the final width check, so a floored layout width may exceed the window width by
    /// up to 0.15 and still pass.
    /// </summary>
    private const float MobileViewportWidthEpsilon = 0.15f;
    /// <summary>
    /// Layout width assumed when the content gives neither a width nor an initial scale.
    /// </summary>
    private const float MobileFallbackLayoutWidth = 980;
    /// <summary>
    /// Parse fills this in when no minimum-scale was given.
    /// </summary>
    private const float DefaultMinimumScale = 0.25f;
    /// <summary>
    /// Parse fills this in when no maximum-scale was given, and then also caps the minimum scale at
    /// this value.
    /// </summary>
    private const float DefaultMaximumScale = 5;

    /// <summary>
    /// Reads the rendered <c>&lt;meta name="viewport"&gt;</c> content and sets
    /// <see cref="UrlResource.ViewportNotMobileOptimized"/>. No-ops when the page was not rendered,
    /// produced no HTML head, or the device does not emulate a mobile viewport.
    /// </summary>
    public static void Apply(CrawledPage crawledPage, UrlResource urlResource, bool isMobile)
    {
        // ViewportNotMobileOptimized keeps its previous value unless the page was checked, has
        // HTML and has a rendered DOM, which is bound to dom here.
        if (crawledPage.FrontedChecked == false
            || crawledPage.Data?.HasHtml != true
            || crawledPage.RenderedDom is not { } dom)
        {
            return;
        }

        var content = AppliedViewportContent(dom);
        // ContentSizesToViewport may be null; only true counts as fitting in IsMobileOptimized.
        urlResource.ViewportNotMobileOptimized = !IsMobileOptimized(
            content,
            crawledPage.ContentSizesToViewport,
            isMobile);
    }

    /// <summary>
    /// Lighthouse uses the head's viewport declaration for mobile theming when present. Automatically
    /// generated viewports are only returned when the page is otherwise recognised as optimised for
    /// mobile/handheld devices.
    /// </summary>
    public static string? AppliedViewportContent(IQueryableHtmlDocument dom)
    {
        string? viewport = null;
        var mobileOptimized = false;
        var handheldFriendly = false;

        if (dom.Head is not { } head)
        {
            return null;
        }

        // Every meta in the head is scanned, so when several viewport metas exist the last one
        // wins.
        foreach (var meta in head.GetElementsByTagName("meta"))
        {
            var name = meta.GetAttribute("name");
            // A meta with a content attribute present but empty still passes this check.
            if (string.IsNullOrEmpty(name)
                || meta.GetAttribute("content") is not { } content)
            {
                continue;
            }

            if (name.Equals("viewport", StringComparison.OrdinalIgnoreCase))
            {
                viewport = content;
            }
            else if (name.Equals("mobileoptimized", StringComparison.OrdinalIgnoreCase))
            {
                // Any non-null content counts here, whereas handheldfriendly below requires the
                // value "true".
                mobileOptimized = true;
            }
            else if (name.Equals("handheldfriendly", StringComparison.OrdinalIgnoreCase)
                     && content.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                handheldFriendly = true;
            }
        }

        // Only used when no viewport meta was found; mobileoptimized takes precedence over
        // handheldfriendly.
        viewport ??= mobileOptimized
            ? "width=device-width, initial-scale=1"
            : handheldFriendly ? "width=device-width" : null;

        return viewport;
    }

    /// <summary>
    /// Resolves against the mobile crawl viewport size.
    /// </summary>
    public static bool IsMobileOptimized(string? content, bool? contentFits, bool isMobile)
        => IsMobileOptimized(
            content,
            contentFits,
            isMobile,
            CrawlViewport.Mobile.Width,
            CrawlViewport.Mobile.Height);

    /// <summary>
    /// Example with window 400×800, content "width=1200" and contentFits true: the quick check
    /// fails, Resolve gives layout 1200 and scales 0.25–5, the required scale becomes max(0.25,
    /// 400/1200) ≈ 0.33, which is below 5, and 1200 &gt; 400.15, so the result is false.
    /// </summary>
    public static bool IsMobileOptimized(
        string? content,
        bool? contentFits,
        bool isMobile,
        float windowWidth,
        float windowHeight)
    {
        if (isMobile == false)
        {
            return true;
        }

        // Null content parses as empty, giving the all-default description.
        var viewport = Parse(content ?? string.Empty);

        if (IsMetaViewportMobileOptimized(viewport))
        {
            return true;
        }

        var resolved = Resolve(viewport, windowWidth, windowHeight);
        // Flooring drops fractional layout widths before the scale and width comparisons.
        var layoutWidth = MathF.Floor(resolved.LayoutWidth);

        var requiredInitialScale = resolved.MinimumScale;

        // The scale needed to fit the whole layout into the window; skipped when the layout width
        // floors to zero to avoid dividing by it.
        if (contentFits == true && layoutWidth > 0)
        {
            requiredInitialScale = Math.Max(requiredInitialScale, windowWidth / layoutWidth);
        }

        // When user scaling is disabled, Resolve sets both bounds to the same zoom, so
        // requiredInitialScale starts equal to MaximumScale and this returns true.
        if (requiredInitialScale >= resolved.MaximumScale)
        {
            return true;
        }

        return contentFits == true && layoutWidth <= windowWidth + MobileViewportWidthEpsilon;
    }

    /// <summary>
    /// Accepts width=device-width with an initial or minimum scale of at least 1,
    /// width=device-width without an in-range initial-scale, or no usable width with such a scale.
    /// MinZoom is 0.25 after Parse unless minimum-scale was given, so the scale part needs an
    /// explicit value.
    /// </summary>
    private static bool IsMetaViewportMobileOptimized(ViewportDescription viewport)
    {
        var layoutWidthMatchesDevice = viewport.MaxWidth.Kind == LengthKind.DeviceWidth;
        var zoomDisablesShrinking = viewport.Zoom >= 1 || viewport.MinZoom >= 1;

        if (layoutWidthMatchesDevice && zoomDisablesShrinking)
        {
            return true;
        }

        if (layoutWidthMatchesDevice && viewport.ZoomIsExplicit == false)
        {
            return true;
        }

        return viewport.MaxWidth.Kind == LengthKind.Auto && zoomDisablesShrinking;
    }

    /// <summary>
    /// Lowercases ASCII, then splits into name/value pairs on whitespace, commas and '='. Example
    /// "width = 600": the name ends at index 5, the '=' search stops at index 6, and separator
    /// skipping reaches "600".
    /// </summary>
    internal static ViewportDescription Parse(string content)
    {
        var description = new ViewportDescription();
        var input = ToAsciiLower(content);
        var length = input.Length;

        // Reads past the end as '\0', which IsSeparator counts as a separator, so each scan loop
        // needs its own end check to stop.
        char At(int index) => index >= length ? '\0' : input[index];

        var position = 0;

        while (position < length)
        {
            while (IsSeparator(At(position)))
            {
                if (position >= length)
                {
                    break;
                }

                position++;
            }

            var nameStart = position;

            while (!IsSeparator(At(position)))
            {
                if (position >= length)
                {
                    break;
                }

                position++;
            }

            var nameEnd = position;

            // Stops at a comma so a name without '=' gets an empty value and the next pair starts
            // cleanly.
            while (At(position) != '=')
            {
                if (At(position) == ',')
                {
                    break;
                }

                if (position >= length)
                {
                    break;
                }

                position++;
            }

            while (IsSeparator(At(position)))
            {
                if (At(position) == ',')
                {
                    break;
                }

                if (position >= length)
                {
                    break;
                }

                position++;
            }

            var valueStart = position;

            while (!IsSeparator(At(position)))
            {
                if (position >= length)
                {
                    break;
                }

                position++;
            }

            var valueEnd = position;

            ProcessKeyValuePair(
                input[nameStart..nameEnd],
                input[valueStart..valueEnd],
                description);
        }

        // Example "minimum-scale=8" with no maximum: MaxZoom becomes 5 and MinZoom is capped from
        // 8 to 5.
        if (description.MinZoom == ValueAuto)
        {
            description.MinZoom = DefaultMinimumScale;
        }

        if (description.MaxZoom == ValueAuto)
        {
            description.MaxZoom = DefaultMaximumScale;
            description.MinZoom = Math.Min(description.MinZoom, DefaultMaximumScale);
        }

        return description;
    }

    /// <summary>
    /// Unknown keys are ignored and a repeated key overwrites the earlier value. A width or height
    /// that parses to Auto is dropped, keeping any earlier value.
    /// </summary>
    private static void ProcessKeyValuePair(string key, string value, ViewportDescription description)
    {
        switch (key)
        {
            case "width":
                {
                    var length = ParseLength(value);
                    if (length.Kind == LengthKind.Auto)
                    {
                        return;
                    }

                    // Declaring a width also makes the minimum width extend-to-zoom, which Resolve
                    // turns into at least the zoomed window width.
                    description.MinWidth = Length.ExtendToZoom;
                    description.MaxWidth = length;
                    return;
                }
            case "height":
                {
                    var length = ParseLength(value);
                    if (length.Kind == LengthKind.Auto)
                    {
                        return;
                    }

                    description.MinHeight = Length.ExtendToZoom;
                    description.MaxHeight = length;
                    return;
                }
            case "initial-scale":
                description.Zoom = ParseZoom(value, out var isExplicit);
                description.ZoomIsExplicit = isExplicit;
                return;
            case "minimum-scale":
                description.MinZoom = ParseZoom(value, out _);
                return;
            case "maximum-scale":
                description.MaxZoom = ParseZoom(value, out _);
                return;
            case "user-scalable":
                description.UserZoom = ParseUserZoom(value);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Only a leading number is read, so "600px" gives 600; non-numeric or negative text gives Auto
    /// and "0" is clamped to 1.
    /// </summary>
    private static Length ParseLength(string value)
    {
        if (value == "device-width")
        {
            return Length.DeviceWidth;
        }

        if (value == "device-height")
        {
            return Length.DeviceHeight;
        }

        if (!TryParseLeadingNumber(value, out var pixels) || pixels < 0)
        {
            return Length.Auto;
        }

        return Length.Fixed(Math.Clamp(pixels, 1, 10000));
    }

    /// <summary>
    /// Keywords map to fixed zooms and leave isExplicit false. Text with no leading number becomes
    /// 0 and is clamped to 0.1. isExplicit is true only when the number needed no clamping, e.g.
    /// "2" but not "20", which becomes 10.
    /// </summary>
    private static float ParseZoom(string value, out bool isExplicit)
    {
        isExplicit = false;

        switch (value)
        {
            case "yes":
                return 1;
            case "no":
                return 0;
            case "device-width":
            case "device-height":
                return 10;
        }

        var parsed = TryParseLeadingNumber(value, out var number) ? number : 0f;

        if (parsed < 0)
        {
            return ValueAuto;
        }

        var zoom = Math.Clamp(parsed, 0.1f, 10);
        isExplicit = zoom == parsed;
        return zoom;
    }

    /// <summary>
    /// Examples: "no" and "0.5" give false; "yes", "1" and "-2" give true, since only the magnitude
    /// is compared.
    /// </summary>
    private static bool ParseUserZoom(string value)
    {
        var parsed = value switch
        {
            "yes" or "device-width" or "device-height" => 1f,
            "no" => 0f,
            _ => TryParseLeadingNumber(value, out var number) ? number : 0f,
        };

        return MathF.Abs(parsed) >= 1;
    }

    /// <summary>
    /// Accepts an optional sign, digits with an optional fraction, and an optional lowercase
    /// exponent, stopping at the first character that does not fit. Example "1.5e2x" parses "1.5e2"
    /// as 150; "2e" parses as 2 because an exponent with no digits is left out; "." and "-" fail.
    /// </summary>
    private static bool TryParseLeadingNumber(string value, out float number)
    {
        var index = 0;

        if (index < value.Length && value[index] is '+' or '-')
        {
            index++;
        }

        var integerDigits = 0;
        while (index < value.Length && char.IsAsciiDigit(value[index]))
        {
            index++;
            integerDigits++;
        }

        if (index < value.Length && value[index] == '.')
        {
            var fractionIndex = index + 1;
            var fractionDigits = 0;

            while (fractionIndex + fractionDigits < value.Length &&
                   char.IsAsciiDigit(value[fractionIndex + fractionDigits]))
            {
                fractionDigits++;
            }

            if (integerDigits + fractionDigits > 0)
            {
                index = fractionIndex + fractionDigits;
                // integerDigits now counts all mantissa digits, so ".5" passes the check below.
                integerDigits += fractionDigits;
            }
        }

        if (integerDigits == 0)
        {
            number = 0;
            return false;
        }

        if (index < value.Length && value[index] == 'e')
        {
            var exponentIndex = index + 1;

            if (exponentIndex < value.Length && value[exponentIndex] is '+' or '-')
            {
                exponentIndex++;
            }

            var exponentDigits = 0;
            while (exponentIndex + exponentDigits < value.Length &&
                   char.IsAsciiDigit(value[exponentIndex + exponentDigits]))
            {
                exponentDigits++;
            }

            if (exponentDigits > 0)
            {
                index = exponentIndex + exponentDigits;
            }
        }

        number = float.Parse(value.AsSpan(0, index), NumberStyles.Float, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// '\0' is included so the past-end value from At ends a token.
    /// </summary>
    private static bool IsSeparator(char c) => c is '\0' or '\t' or '\n' or '\r' or ' ' or ',' or '=';

    /// <summary>
    /// Only A–Z are shifted, so the length and every index match the source, which Parse relies on
    /// when slicing.
    /// </summary>
    private static string ToAsciiLower(string value)
    {
        return string.Create(value.Length, value, static (span, source) =>
        {
            for (var index = 0; index < source.Length; index++)
            {
                var c = source[index];
                span[index] = c is >= 'A' and <= 'Z' ? (char)(source[index] + 0x20) : source[index];
            }
        });
    }

    /// <summary>
    /// Example "initial-scale=2" with window 400×800: with no width or height, both width bounds
    /// become extend-to-zoom, the zoom stays 2, so the layout width resolves to 400/2 = 200.
    /// </summary>
    internal static ResolvedViewport Resolve(ViewportDescription viewport, float windowWidth, float windowHeight)
    {
        var layoutWidth = viewport.MaxWidth;
        var minimumWidth = viewport.MinWidth;

        if (viewport.MaxWidth.Kind == LengthKind.Auto)
        {
            if (viewport.Zoom == ValueAuto)
            {
                minimumWidth = Length.ExtendToZoom;
                layoutWidth = Length.Fixed(MobileFallbackLayoutWidth);
            }
            else if (viewport.MaxHeight.Kind == LengthKind.Auto)
            {
                minimumWidth = Length.ExtendToZoom;
                layoutWidth = Length.ExtendToZoom;
            }
        }

        var layoutWidthPx = layoutWidth.Resolve(windowWidth, windowHeight);
        var minimumWidthPx = minimumWidth.Resolve(windowWidth, windowHeight);
        var layoutHeightPx = ValueAuto;
        var maximumHeightPx = viewport.MaxHeight.Resolve(windowWidth, windowHeight);
        var minimumHeightPx = viewport.MinHeight.Resolve(windowWidth, windowHeight);
        var zoom = viewport.Zoom;
        var minZoom = viewport.MinZoom;
        var maxZoom = viewport.MaxZoom;

        // Keeps the maximum scale at least the minimum.
        if (minZoom != ValueAuto && maxZoom != ValueAuto)
        {
            maxZoom = Math.Max(minZoom, maxZoom);
        }

        // Clamps an explicit zoom into the [minZoom, maxZoom] range, ignoring an unset bound.
        if (zoom != ValueAuto)
        {
            zoom = CompareIgnoringAuto(
                minZoom,
                CompareIgnoringAuto(maxZoom, zoom, Math.Min),
                Math.Max);
        }

        // The upper zoom used to size extend-to-zoom lengths; an unset operand yields the other
        // one.
        var clampedToZoom = CompareIgnoringAuto(zoom, maxZoom, Math.Min);

        if (clampedToZoom == ValueAuto)
        {
            if (layoutWidthPx == ValueExtendToZoom)
            {
                layoutWidthPx = ValueAuto;
            }

            if (maximumHeightPx == ValueExtendToZoom)
            {
                maximumHeightPx = ValueAuto;
            }

            if (minimumWidthPx == ValueExtendToZoom)
            {
                minimumWidthPx = layoutWidthPx;
            }

            if (minimumHeightPx == ValueExtendToZoom)
            {
                minimumHeightPx = maximumHeightPx;
            }
        }
        else
        {
            // Extend-to-zoom lengths become the window size in CSS pixels at that zoom.
            var zoomedWindowWidth = windowWidth / clampedToZoom;
            var zoomedWindowHeight = windowHeight / clampedToZoom;

            if (layoutWidthPx == ValueExtendToZoom)
            {
                layoutWidthPx = zoomedWindowWidth;
            }

            if (maximumHeightPx == ValueExtendToZoom)
            {
                maximumHeightPx = zoomedWindowHeight;
            }

            if (minimumWidthPx == ValueExtendToZoom)
            {
                minimumWidthPx = CompareIgnoringAuto(zoomedWindowWidth, layoutWidthPx, Math.Max);
            }

            if (minimumHeightPx == ValueExtendToZoom)
            {
                minimumHeightPx = CompareIgnoringAuto(zoomedWindowHeight, maximumHeightPx, Math.Max);
            }
        }

        // The layout width is capped at the window width and then raised to the minimum width, so
        // a fixed 1200 with minimum resolved to 1200 stays 1200.
        if (minimumWidthPx != ValueAuto || layoutWidthPx != ValueAuto)
        {
            layoutWidthPx = CompareIgnoringAuto(
                minimumWidthPx,
                CompareIgnoringAuto(layoutWidthPx, windowWidth, Math.Min),
                Math.Max);
        }

        if (minimumHeightPx != ValueAuto || maximumHeightPx != ValueAuto)
        {
            layoutHeightPx = CompareIgnoringAuto(
                minimumHeightPx,
                CompareIgnoringAuto(maximumHeightPx, windowHeight, Math.Min),
                Math.Max);
        }

        // Apply device-width/height fallback
        if (layoutWidthPx == ValueAuto)
        {
            // An unset width is derived from the height using the window's aspect ratio, or
            // defaults to the window width; the zero checks avoid dividing by zero.
            layoutWidthPx = layoutHeightPx != ValueAuto && windowHeight != 0
                ? layoutHeightPx * (windowWidth / windowHeight)
                : windowWidth;
        }

        if (layoutHeightPx == ValueAuto)
        {
            layoutHeightPx = windowWidth != 0
                ? layoutWidthPx * windowHeight / windowWidth
                : windowHeight;
        }

        // With no zoom given, the zoom that fits both layout dimensions into the window is used,
        // then clamped to the scale bounds.
        if (zoom == ValueAuto)
        {
            if (layoutWidthPx is not ValueAuto and > 0)
            {
                zoom = windowWidth / layoutWidthPx;
            }

            if (layoutHeightPx is not ValueAuto and > 0)
            {
                zoom = Math.Max(zoom, windowHeight / layoutHeightPx);
            }

            zoom = CompareIgnoringAuto(
                minZoom,
                CompareIgnoringAuto(maxZoom, zoom, Math.Min),
                Math.Max);
        }

        // user-scalable=no pins both bounds to the resolved zoom.
        if (viewport.UserZoom == false)
        {
            minZoom = maxZoom = zoom;
        }

        return new ResolvedViewport(layoutWidthPx, minZoom, maxZoom);
    }

    /// <summary>
    /// An unset operand is treated as absent; when both are unset, the result is unset.
    /// </summary>
    private static float CompareIgnoringAuto(float first, float second, Func<float, float, float> compare)
    {
        if (first == ValueAuto)
        {
            return second;
        }

        if (second == ValueAuto)
        {
            return first;
        }

        return compare(first, second);
    }

    /// <summary>
    /// Pixels is meaningful only for Fixed; Resolve maps the other kinds to the window size or a
    /// sentinel.
    /// </summary>
    internal readonly record struct Length(LengthKind Kind, float Pixels)
    {
        public static readonly Length Auto = new(LengthKind.Auto, 0);
        public static readonly Length ExtendToZoom = new(LengthKind.ExtendToZoom, 0);
        public static readonly Length DeviceWidth = new(LengthKind.DeviceWidth, 0);
        public static readonly Length DeviceHeight = new(LengthKind.DeviceHeight, 0);

        public static Length Fixed(float pixels) => new(LengthKind.Fixed, pixels);

        public float Resolve(float windowWidth, float windowHeight)
        {
            return Kind switch
            {
                LengthKind.Fixed => Pixels,
                LengthKind.ExtendToZoom => ValueExtendToZoom,
                LengthKind.DeviceWidth => windowWidth,
                LengthKind.DeviceHeight => windowHeight,
                _ => ValueAuto,
            };
        }
    }

    internal enum LengthKind
    {
        Auto,
        Fixed,
        ExtendToZoom,
        DeviceWidth,
        DeviceHeight,
    }

    /// <summary>
    /// Every field starts unset and UserZoom starts allowed, so an empty content string describes a
    /// viewport with no declarations.
    /// </summary>
    internal sealed class ViewportDescription
    {
        public Length MinWidth { get; set; } = Length.Auto;
        public Length MaxWidth { get; set; } = Length.Auto;
        public Length MinHeight { get; set; } = Length.Auto;
        public Length MaxHeight { get; set; } = Length.Auto;
        public float Zoom { get; set; } = ValueAuto;
        public float MinZoom { get; set; } = ValueAuto;
        public float MaxZoom { get; set; } = ValueAuto;
        public bool UserZoom { get; set; } = true;
        public bool ZoomIsExplicit { get; set; }
    }

    /// <summary>
    /// Layout width in CSS pixels and the allowed zoom range, consumed by IsMobileOptimized.
    /// </summary>
    internal readonly record struct ResolvedViewport(
        float LayoutWidth,
        float MinimumScale,
        float MaximumScale);
}
