/*
 * Recurrence intervals for audits; values follow declaration order from zero, so Quarterly is 6.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Auditing;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RecurrentAuditInterval>))]
public enum RecurrentAuditInterval
{
    None,
    Monthly,
    Fortnightly,
    Weekly,
    Daily,
    Once,
    Quarterly,
}
