/*
 * Three navigation timestamps bound to camelCase JSON keys; a missing key reads as zero.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record NavigationTimingRecord
{
	[JsonPropertyName("timeOrigin")]
	public double TimeOrigin { get; set; }

	[JsonPropertyName("requestStart")]
	public double RequestStart { get; set; }

	[JsonPropertyName("responseStart")]
	public double ResponseStart { get; set; }
}
