/*
 * Describes one request's name, time window, status and initiator as read from JSON;
 * MetricsTimingRecord.Requests holds these.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record RequestWindowRecord
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("startTime")]
	public double StartTime { get; set; }

	[JsonPropertyName("responseEnd")]
	public double ResponseEnd { get; set; }

	/// <summary>
	/// An absent status reads as zero.
	/// </summary>
	[JsonPropertyName("responseStatus")]
	public int ResponseStatus { get; set; }

	[JsonPropertyName("initiatorType")]
	public string? InitiatorType { get; set; }
}
