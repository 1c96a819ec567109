/*
 * Paging metadata in which TotalItems and NextCursor are nullable and HasMore is a plain flag.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Responses;

public sealed record CursorPaginationMetadata(
    int PageSize,
    int? TotalItems,
    string? NextCursor,
    bool HasMore);
