/*
 * Each row is a read-only map from name to nullable value, returned with cursor paging metadata.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Responses;

public sealed record UrlQueryResponse(
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Data,
    CursorPaginationMetadata Pagination);
