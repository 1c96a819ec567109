/*
 * Two recurring audit states, serialized through JsonStringEnumMemberConverter instead of the
 * default enum handling; Scheduled is 0.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Abstractions.Auditing;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RecurrentAuditStatus>))]
public enum RecurrentAuditStatus
{
	Scheduled,

	Missed,
}
