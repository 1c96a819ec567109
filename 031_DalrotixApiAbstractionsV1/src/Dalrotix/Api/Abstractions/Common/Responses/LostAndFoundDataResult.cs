/*
 * Unpaged item list with a flag and a nullable identifier for a previous audit.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record LostAndFoundDataResult<T>(
    IReadOnlyList<T> Data,
    bool HasPreviousAudit,
    string? PreviousAuditId);
