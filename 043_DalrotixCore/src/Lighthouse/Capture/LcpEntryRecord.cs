using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

/// <summary>
/// The page's last largest-contentful-paint candidate, as the capture script reads it off the
/// browser's PerformanceObserver, with the element it painted.
/// </summary>
public sealed record LcpEntryRecord
{
	[JsonPropertyName("startTime")]
	public double StartTime { get; set; }

	[JsonPropertyName("renderTime")]
	public double RenderTime { get; set; }

	[JsonPropertyName("loadTime")]
	public double LoadTime { get; set; }

	/// <summary>The image's URL; empty for a text element.</summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	[JsonPropertyName("isImage")]
	public bool IsImage { get; set; }

	[JsonPropertyName("elementTag")]
	public string? ElementTag { get; set; }

	[JsonPropertyName("elementId")]
	public string? ElementId { get; set; }

	[JsonPropertyName("snippet")]
	public string? Snippet { get; set; }

	/// <summary>The element's loading attribute, e.g. "lazy".</summary>
	[JsonPropertyName("loading")]
	public string? Loading { get; set; }

	/// <summary>The element's fetchpriority attribute, e.g. "high".</summary>
	[JsonPropertyName("fetchPriority")]
	public string? FetchPriority { get; set; }
}
