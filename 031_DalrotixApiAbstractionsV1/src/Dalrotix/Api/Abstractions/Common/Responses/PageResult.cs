/*
 * Immutable generic page pairing a read-only item list with its PaginationMetadata.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record PageResult<T>(IReadOnlyList<T> Data, PaginationMetadata Pagination);
