/*
 * A start time and duration pair read from JSON; MetricsTimingRecord.LongTasks holds these.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record LongTaskRecord
{
	[JsonPropertyName("startTime")]
	public double StartTime { get; set; }

	[JsonPropertyName("duration")]
	public double Duration { get; set; }
}
