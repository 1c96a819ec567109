/*
 * Lists the outcomes a pre-audit host check can report, from success through invalid URLs,
 * blocking, network failures and HTTP errors to Chrome problems; each member's EnumMember value
 * gives its serialized name.
 */
using System.Runtime.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit.Models;

public enum HostResolutionOutcome
{
    [EnumMember(Value = "unknown")]
    Unknown,

    [EnumMember(Value = "ok")]
    Ok,

    [EnumMember(Value = "invalidUrl")]
    InvalidUrl,

    [EnumMember(Value = "blocked")]
    Blocked,

    [EnumMember(Value = "connectionReset")]
    ConnectionReset,

    [EnumMember(Value = "unreachable")]
    Unreachable,

    [EnumMember(Value = "httpError")]
    HttpError,

    [EnumMember(Value = "chromeFailure")]
    ChromeFailure,

    [EnumMember(Value = "chromeInstalling")]
    ChromeInstalling
}
