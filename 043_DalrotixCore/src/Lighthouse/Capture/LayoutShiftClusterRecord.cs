/*
 * Holds one JSON cluster of layout shifts: a combined score and the shift entries it groups.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LayoutShiftClusterRecord
{
    [JsonPropertyName("score")]
    public double Score { get; set; }

    [JsonPropertyName("shifts")]
    public List<LayoutShiftRecord> Shifts { get; set; } = new List<LayoutShiftRecord>();
}
