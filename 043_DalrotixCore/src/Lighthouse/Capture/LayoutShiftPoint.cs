/*
 * Maps one JSON layout-shift point, binding each property to the camelCase key given by its
 * JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LayoutShiftPoint
{
    [JsonPropertyName("startTime")]
    public double StartTime { get; set; }

    [JsonPropertyName("value")]
    public double Value { get; set; }

    [JsonPropertyName("hadRecentInput")]
    public bool HadRecentInput { get; set; }
}
