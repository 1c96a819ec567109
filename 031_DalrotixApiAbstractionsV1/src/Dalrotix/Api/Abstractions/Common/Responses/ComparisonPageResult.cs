/*
 * Wraps a list of items with pagination metadata and a flag plus a nullable identifier for a
 * previous audit.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record ComparisonPageResult<T>(
    IReadOnlyList<T> Data,
    bool HasPrevious,
    string? PreviousAuditId,
    PaginationMetadata Pagination);
