/*
 * Names an audit by AuditId, with Url and UrlHash optional and defaulting to null.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Requests;

public sealed record GetUrlRequest(
    string AuditId,
    string? Url = null,
    string? UrlHash = null);
