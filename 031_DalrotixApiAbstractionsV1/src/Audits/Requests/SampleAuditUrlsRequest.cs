/*
 * Pairs an audit identifier with a URL filter identifier, with no paging fields.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record SampleAuditUrlsRequest(
    string AuditId,
    string UrlFilterId);
