/*
 * Project identifier plus paging defaults of page 1, size 20, and optional Status defaulting to
 * null.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record ListAuditsRequest(
    string ProjectId,
    int Page = 1,
    int PageSize = 20,
    string? Status = null);
