/*
 * Names an audit and a URL filter, with paging defaulting to page 1 of 50.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record ListAuditUrlsRequest(
    string AuditId,
    string UrlFilterId,
    int Page = 1,
    int PageSize = 50);
