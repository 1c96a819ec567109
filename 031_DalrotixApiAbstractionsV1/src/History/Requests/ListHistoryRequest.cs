/*
 * Immutable paged history query for one project; Page defaults to 1 and PageSize to 20, while the
 * start-date bounds, Sort and Order default to null.
 */
namespace Dalrotix.Api.Abstractions.V1.History.Requests;

public sealed record ListHistoryRequest(
    string ProjectId,
    int Page = 1,
    int PageSize = 20,
    DateTime? StartDateFrom = null,
    DateTime? StartDateTo = null,
    string? Sort = null,
    string? Order = null
);
