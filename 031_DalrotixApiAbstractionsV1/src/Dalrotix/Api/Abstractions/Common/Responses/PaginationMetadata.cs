/*
 * Immutable record of page number, page size, total items and total pages, compared by value.
 */
namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record PaginationMetadata(int Page, int PageSize, int TotalItems, int TotalPages);
