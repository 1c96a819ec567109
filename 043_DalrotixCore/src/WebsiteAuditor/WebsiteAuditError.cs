/*
 * Error categories for a website audit, with None at zero for no error and HTTP-style failures
 * after it.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor;

[JsonConverter(typeof(JsonStringEnumMemberConverter<WebsiteAuditError>))]
public enum WebsiteAuditError
{
    None,
    Unspecified,
    Fatal,
    Forbidden,
    NotFound,
    Timeout,
    Disallowed,
    NotIndexable,
    ServerError,
    BadRequest,
    Unauthorized
}
