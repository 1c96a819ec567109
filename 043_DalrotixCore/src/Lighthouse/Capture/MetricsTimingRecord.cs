/*
 * Groups timings, long tasks and request windows read from one JSON object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record MetricsTimingRecord
{
	/// <summary>
	/// Nullable, so an absent key stays null rather than zero, unlike TraceEnd.
	/// </summary>
	[JsonPropertyName("fcp")]
	public double? FirstContentfulPaint { get; set; }

	[JsonPropertyName("dcl")]
	public double? DomContentLoaded { get; set; }

	[JsonPropertyName("documentEnd")]
	public double? DocumentEnd { get; set; }

	[JsonPropertyName("traceEnd")]
	public double TraceEnd { get; set; }

	[JsonPropertyName("loaded")]
	public bool Loaded { get; set; }

	/// <summary>
	/// Lists start empty, so a missing key gives no entries rather than null.
	/// </summary>
	[JsonPropertyName("longTasks")]
	public List<LongTaskRecord> LongTasks { get; set; } = [];

	[JsonPropertyName("requests")]
	public List<RequestWindowRecord> Requests { get; set; } = [];
}
