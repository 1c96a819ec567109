/*
 * Describes the shape of the performance JSON captured from a page, mapped through camelCase
 * JsonPropertyName keys. Single records are nullable, while list properties start as empty lists,
 * so a key missing from the JSON leaves an empty list rather than null.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture
{
    public sealed record PerformanceInsightsCapture
    {
        [JsonPropertyName("lcp")]
        public LcpEntryRecord? Lcp { get; set; }

        [JsonPropertyName("navigation")]
        public NavigationTimingRecord? Navigation { get; set; }

        [JsonPropertyName("lcpResource")]
        public ResourceTimingRecord? LcpResource { get; set; }

        [JsonPropertyName("shiftClusters")]
        public List<LayoutShiftClusterRecord> ShiftClusters { get; set; } = [];

        [JsonPropertyName("shiftTimeline")]
        public List<LayoutShiftPoint> ShiftTimeline { get; set; } = [];

        [JsonPropertyName("longAnimationFrames")]
        public List<LongAnimationFrameRecord> LongAnimationFrames { get; set; } = [];

        /// <summary>
        /// Uses the same record type as LongAnimationFrames, but the two lists are filled from
        /// separate JSON keys.
        /// </summary>
        [JsonPropertyName("forcedReflowFrames")]
        public List<LongAnimationFrameRecord> ForcedReflowFrames { get; set; } = [];

        [JsonPropertyName("domStats")]
        public DomStatsRecord? DomStats { get; set; }
        
        [JsonPropertyName("metrics")]
        public MetricsTimingRecord? Metrics { get; set; }
    }
}
