/*
 * Coarse progress of an audit, with NotStarted as the zero default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor;

[JsonConverter(typeof(JsonStringEnumMemberConverter<WebsiteAuditProgressState>))]
public enum WebsiteAuditProgressState
{
    NotStarted,
    Running,
    Error,
    Complete
}
