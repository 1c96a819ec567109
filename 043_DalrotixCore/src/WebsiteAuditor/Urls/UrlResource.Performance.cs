/*
 * Adds the performance values of UrlResource as plain, settable auto-properties with no logic or
 * validation, so any number, including a negative one, is stored as given. Each property carries a
 * ReportColumn attribute that supplies a header text, the "Performance" group, an optional default
 * and a set of URL scopes. Every property except TimeToFirstByte also carries an AuditTypeScope
 * attribute with either Performance or PerformanceInsights. All value types are nullable, so an
 * unset value stays null and is distinct from zero.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
    #region Properties

    /// <summary>
    /// The header text "Scaled Images" differs from the property name, so searches by column title
    /// won't find this identifier; the value is a count held as int?.
    /// </summary>
    [ReportColumn("Scaled Images", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? ProperlySizeImages { get; set; }

    [ReportColumn("Images Without Dimensions", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? ImagesWithoutDimensions { get; set; }

    [ReportColumn("Offscreen Images not Deferred", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? DeferOffscreenImages { get; set; }

    /// <summary>
    /// Savings in KiB, per the header, are held as decimal here and in the next property, whereas
    /// millisecond values in this file use double and byte counts use long.
    /// </summary>
    [ReportColumn("Next-Gen Format Savings (KiB)", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public decimal? NextGenFormatSaving { get; set; }

    [ReportColumn("Efficient Animated Content Savings (KiB)", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public decimal? EfficientAnimatedContentSavings { get; set; }

    /// <summary>
    /// This is the only property scoped to ReportUrlScope.All rather than Internal, and the only
    /// one with no AuditTypeScope attribute.
    /// </summary>
    [ReportColumn("Time to First Byte (ms)", "Performance", scopes: [ReportUrlScope.All])]
    public double? TimeToFirstByte { get; set; }

    /// <summary>
    /// The header gives no unit, and this property uses the Performance audit scope while the
    /// similarly named RenderBlockingRequests below uses PerformanceInsights.
    /// </summary>
    [ReportColumn("Render Blocking Savings", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? RenderBlockingSavings { get; set; }

    [ReportColumn("Render Blocking Requests", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? RenderBlockingRequests { get; set; }

    /// <summary>
    /// Counts that pair with FailedFontDisplayUrls below, both tagged with the Performance audit
    /// scope; FontDisplayWastedMs after them belongs to PerformanceInsights.
    /// </summary>
    [ReportColumn("Passed @font-face display URLs", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? PassedFontDisplayUrls { get; set; }

    [ReportColumn("Failed @font-face display URLs", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? FailedFontDisplayUrls { get; set; }

    [ReportColumn("Font Display Wasted (ms)", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? FontDisplayWastedMs { get; set; }

    [ReportColumn("Legacy JavaScript Scripts", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? LegacyJavaScriptScripts { get; set; }

    /// <summary>
    /// Wasted byte totals use long? here and in CacheWastedBytes and ImageDeliveryWastedBytes, so
    /// large sums fit beyond the int range.
    /// </summary>
    [ReportColumn("Legacy JavaScript Wasted Bytes", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public long? LegacyJavaScriptWastedBytes { get; set; }

    /// <summary>
    /// The default passed to the attribute is the boolean false, not a number, although the
    /// property is int?; UnMinifiedJs and UnCompressedTextResources follow the same pattern.
    /// </summary>
    [ReportColumn("Un-minified CSS", "Performance", defaultValue: false, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? UnMinifiedCss { get; set; }

    [ReportColumn("Un-minified JS", "Performance", defaultValue: false, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? UnMinifiedJs { get; set; }

    [ReportColumn("Un-compressed Text Resources", "Performance", defaultValue: false, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? UnCompressedTextResources { get; set; }

    [ReportColumn("Efficient Asset Cache Policy", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? ServeStaticAssetsWithAnEfficientCachePolicy { get; set; }

    [ReportColumn("Cache Wasted Bytes", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public long? CacheWastedBytes { get; set; }

    [ReportColumn("Image Delivery Wasted Bytes", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public long? ImageDeliveryWastedBytes { get; set; }

    /// <summary>
    /// The LCP string columns pass "--" as the default, which the attribute receives alongside the
    /// header and scope.
    /// </summary>
    [ReportColumn("LCP Element Type", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string LcpElementType { get; set; }

    [ReportColumn("LCP Element URL", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string LcpElementUrl { get; set; }

    [ReportColumn("LCP Element", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string LcpElement { get; set; }

    /// <summary>
    /// The four LCP phase timings, TTFB, load delay, load duration and render delay, pass the
    /// string "--" as default even though each property is double?.
    /// </summary>
    [ReportColumn("LCP Time to First Byte (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? LcpTtfbMs { get; set; }

    [ReportColumn("LCP Load Delay (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? LcpLoadDelayMs { get; set; }

    [ReportColumn("LCP Load Duration (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? LcpLoadDurationMs { get; set; }

    [ReportColumn("LCP Render Delay (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? LcpRenderDelayMs { get; set; }

    /// <summary>
    /// These three LCP image flags are bool? with a null default, so each has three states: true,
    /// false, or null when unset.
    /// </summary>
    [ReportColumn("LCP Image Lazy Loaded", "Performance", defaultValue: null, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public bool? LcpImageLazyLoaded { get; set; }

    [ReportColumn("LCP Image fetchpriority=high", "Performance", defaultValue: null, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public bool? LcpImageFetchPriorityHigh { get; set; }

    [ReportColumn("LCP Image Discoverable in HTML", "Performance", defaultValue: null, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public bool? LcpImageDiscoverable { get; set; }

    /// <summary>
    /// Unlike the neighbouring LCP columns, this count passes 0 as its default instead of "--".
    /// </summary>
    [ReportColumn("LCP Image Discovery Issues", "Performance", defaultValue: 0, scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? LcpImageDiscoveryIssues { get; set; }

    /// <summary>
    /// The CLS group mixes double? scores, a string element description and int? counts; the scores
    /// pass "--" as default, while the four shift counts below pass no defaultValue.
    /// </summary>
    [ReportColumn("Worst Layout Shift Cluster", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ClsWorstClusterScore { get; set; }

    [ReportColumn("Worst Layout Shift Element", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string ClsWorstShiftElement { get; set; }

    [ReportColumn("Largest Layout Shift", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ClsLargestShift { get; set; }

    /// <summary>
    /// Counts of shifts by attributed cause; these int? columns omit the defaultValue argument,
    /// unlike most PerformanceInsights columns.
    /// </summary>
    [ReportColumn("Layout Shifts from Unsized Images", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? ClsUnsizedImageShifts { get; set; }

    [ReportColumn("Layout Shifts from Iframes", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? ClsIframeShifts { get; set; }

    [ReportColumn("Layout Shifts from Web Fonts", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? ClsFontShifts { get; set; }

    [ReportColumn("Layout Shifts with a Culprit", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? ClsCulpritShifts { get; set; }

    /// <summary>
    /// The header describes this value as the sum of shifts, separate from ClsWorstClusterScore and
    /// ClsLargestShift above.
    /// </summary>
    [ReportColumn("Cumulative Layout Shift (Sum of Shifts)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ClsSum { get; set; }

    [ReportColumn("Forced Reflow Time (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ForcedReflowTotalMs { get; set; }

    [ReportColumn("Forced Reflow Worst Frame (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ForcedReflowWorstFrameMs { get; set; }

    /// <summary>
    /// The 30 ms threshold appears only in the header text; this property just holds the resulting
    /// count, and no threshold is applied in this class.
    /// </summary>
    [ReportColumn("Frames with 30 ms+ Forced Reflow", "Performance", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? ForcedReflowFlaggedFrames { get; set; }

    /// <summary>
    /// The top script is reported as a URL string and its time as a separate double?, both
    /// defaulting to "--".
    /// </summary>
    [ReportColumn("Forced Reflow Top Script", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string ForcedReflowTopScriptUrl { get; set; }

    [ReportColumn("Forced Reflow Top Script Time (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? ForcedReflowTopScriptMs { get; set; }

    [ReportColumn("Forced Reflow Top Function", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public string ForcedReflowTopFunction { get; set; }

    [ReportColumn("Longest Style and Layout (ms)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public double? LongestStyleAndLayoutMs { get; set; }

    /// <summary>
    /// The three DOM size columns, total elements, maximum depth and most children, are int? and
    /// pass "--" as default; their headers name Lighthouse as the source.
    /// </summary>
    [ReportColumn("DOM Elements (Lighthouse)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? DomTotalElements { get; set; }

    [ReportColumn("DOM Depth (Lighthouse)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? DomMaxDepth { get; set; }

    [ReportColumn("DOM Most Children (Lighthouse)", "Performance", defaultValue: "--", scopes: [ReportUrlScope.Internal])]
    [AuditTypeScope(AuditTypeScope.PerformanceInsights)]
    public int? DomMaxChildren { get; set; }

    #endregion
}
