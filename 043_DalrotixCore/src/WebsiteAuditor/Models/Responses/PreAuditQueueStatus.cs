/*
 * Four queue statuses, with Queued at zero and so the default, converted for JSON through
 * JsonStringEnumMemberConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

[JsonConverter(typeof(JsonStringEnumMemberConverter<PreAuditQueueStatus>))]
public enum PreAuditQueueStatus
{
    Queued,
    Running,
    Errored,
    Complete
}
