/*
 * Immutable generic page of items that carries PaginationMetadata plus a HasPreviousAudit flag and
 * a nullable PreviousAuditId.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record LostAndFoundPageResult<T>(
    IReadOnlyList<T> Data,
    bool             HasPreviousAudit,
    string?          PreviousAuditId,
    PaginationMetadata Pagination);
