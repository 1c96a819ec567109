/*
 * Status enum for recurrent audits, serialized to JSON through the custom
 * JsonStringEnumMemberConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Abstractions.Auditing;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RecurrentAuditStatus>))]
public enum RecurrentAuditStatus
{
    Scheduled,
    Missed
}
