/*
 * Holds flattened performance signals for one page, grouped into LCP, CLS, forced reflow, DOM
 * size, critical request chaining and paint/interactivity metrics. Nullable members stay null
 * until something assigns them, so null marks a value that was never set, as distinct from a
 * measured zero. The two non-nullable flags, LcpObserved and MetricsRead, default to false.
 */
namespace Dalrotix.Core.Lighthouse.Capture
{
    /// <summary>
    /// Captured performance signals.
    /// </summary>
    public sealed class PerformanceInsightsResult
    {
        // LCP
        public bool LcpObserved { get; set; }
        public string? LcpElementType { get; set; }
        public string? LcpElementUrl { get; set; }
        public string? LcpElement { get; set; }
        public double? LcpTimeMs { get; set; }
        public double? LcpTtfbMs { get; set; }
        public double? LcpLoadDelayMs { get; set; }
        public double? LcpLoadDurationMs { get; set; }
        public double? LcpRenderDelayMs { get; set; }
        public bool? LcpImageLazyLoaded { get; set; }
        public bool? LcpImageFetchPriorityHigh { get; set; }
        public bool? LcpImageDiscoverable { get; set; }
        public int? LcpImageDiscoveryIssues { get; set; }

        // CLS
        public double? CumulativeLayoutShift { get; set; }
        /// <summary>
        /// When CumulativeLayoutShift here is set, SessionWindowCls.Apply copies the crawled page's
        /// existing CumulativeLayoutShift into this property and then replaces the page's value
        /// with CumulativeLayoutShift. ClsSum therefore keeps the page's earlier figure.
        /// </summary>
        public double? ClsSum { get; set; }
        public double? ClsWorstClusterScore { get; set; }
        public string? ClsWorstShiftElement { get; set; }
        public double? ClsLargestShift { get; set; }
        public int? ClsUnsizedImageShifts { get; set; }
        public int? ClsIframeShifts { get; set; }
        public int? ClsFontShifts { get; set; }
        public int? ClsCulpritShifts { get; set; }

        // Forced reflow
        public double? ForcedReflowTotalMs { get; set; }
        public double? ForcedReflowWorstFrameMs { get; set; }
        public int? ForcedReflowFlaggedFrames { get; set; }
        public string? ForcedReflowTopScriptUrl { get; set; }
        public double? ForcedReflowTopScriptMs { get; set; }
        public string? ForcedReflowTopFunction { get; set; }
        public double? LongestStyleAndLayoutMs { get; set; }

        // DOM size
        public int? DomTotalElements { get; set; }
        public int? DomMaxDepth { get; set; }
        public int? DomMaxChildren { get; set; }
        public string? DomDeepestElement { get; set; }
        public string? DomWidestParent { get; set; }

        // Critical resource chaining
        public int? CriticalChainDepth { get; set; }
        public double? CriticalChainLongestMs { get; set; }
        public int? CriticalRequests { get; set; }
        public int? PreconnectedOrigins { get; set; }
        public int? UnusedPreconnects { get; set; }

        /// <summary>
        /// Defaults to false, unlike the nullable timings that follow.
        /// </summary>
        public bool MetricsRead { get; set; }
        public double? FirstContentfulPaintMs { get; set; }
        public double? TimeToInteractiveMs { get; set; }
        public double? TotalBlockingTimeMs { get; set; }
    }
}
