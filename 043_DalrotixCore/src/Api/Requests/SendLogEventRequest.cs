/*
 * Carries a log message, its Serilog level and an OnlyLogWhenRunning flag; custom converters read
 * the flag and level from JSON.
 */
using Serilog.Events;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Requests;

public sealed record SendLogEventRequest
{
	public string? Message { get; set; }
	[JsonConverter(typeof(BooleanConverter))]
	public bool OnlyLogWhenRunning { get; set; }
	[JsonConverter(typeof(JsonStringEnumMemberConverter<LogEventLevel>))]
	public LogEventLevel Level { get; set; }
}
