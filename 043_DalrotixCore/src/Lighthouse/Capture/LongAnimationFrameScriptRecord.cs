/*
 * Maps one script entry of a long animation frame from JSON, with its source location, invoker
 * details, window attribution and timings.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LongAnimationFrameScriptRecord
{
    [JsonPropertyName("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonPropertyName("functionName")]
    public string? FunctionName { get; set; }

    /// <summary>
    /// A missing charPosition key leaves -1, so it can be told apart from a real position 0.
    /// </summary>
    [JsonPropertyName("charPosition")]
    public int CharPosition { get; set; } = -1;

    [JsonPropertyName("invoker")]
    public string? Invoker { get; set; }

    [JsonPropertyName("invokerType")]
    public string? InvokerType { get; set; }

    [JsonPropertyName("windowAttribution")]
    public string? WindowAttribution { get; set; }

    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    /// <summary>
    /// Unlike the frame-level value, this one is not nullable, so a missing key leaves 0.
    /// </summary>
    [JsonPropertyName("forcedStyleAndLayoutDuration")]
    public double ForcedStyleAndLayoutDuration { get; set; }
}
