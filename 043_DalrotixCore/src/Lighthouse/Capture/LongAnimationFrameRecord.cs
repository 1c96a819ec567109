/*
 * Maps one long animation frame from JSON: its start, duration, blocking time, render and
 * style-and-layout starts, and the script records attributed to it, each bound by
 * LongAnimationFrameScriptRecord.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LongAnimationFrameRecord
{
    [JsonPropertyName("startTime")]
    public double StartTime { get; set; }

    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    [JsonPropertyName("blockingDuration")]
    public double BlockingDuration { get; set; }

    [JsonPropertyName("renderStart")]
    public double RenderStart { get; set; }

    [JsonPropertyName("styleAndLayoutStart")]
    public double StyleAndLayoutStart { get; set; }

    /// <summary>
    /// Nullable, so a missing or null key stays null rather than reading as zero.
    /// </summary>
    [JsonPropertyName("forcedStyleAndLayoutDuration")]
    public double? ForcedStyleAndLayoutDuration { get; set; }

    /// <summary>
    /// Starts empty, so a frame whose JSON has no scripts key still yields a list.
    /// </summary>
    [JsonPropertyName("scripts")]
    public List<LongAnimationFrameScriptRecord> Scripts { get; set; } = new List<LongAnimationFrameScriptRecord>();
}
