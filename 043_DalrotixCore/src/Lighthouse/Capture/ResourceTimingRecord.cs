/*
 * A start and response-end time pair read from JSON; missing keys read as zero.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record ResourceTimingRecord
{
	[JsonPropertyName("startTime")]
	public double StartTime { get; set; }

	[JsonPropertyName("responseEnd")]
	public double ResponseEnd { get; set; }
}
