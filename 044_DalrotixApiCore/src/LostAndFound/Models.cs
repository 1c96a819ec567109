namespace Dalrotix.Api.Core.LostAndFound;

using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using System.Collections.Generic;

/// <summary>
/// TotalItems is the count after type and category filtering, before paging. PreviousAuditId may be
/// null even when HasPreviousAudit is true.
/// </summary>
public sealed record LostAndFoundHintListResult(
    IReadOnlyList<LostAndFoundHintResponse> Items,
    int TotalItems,
    bool HasPreviousAudit,
    string? PreviousAuditId);

/// <summary>
/// Lost &amp; Found URL sample (GET .../hints/{id}/sample). No paging — always the first 50 matching rows.
/// </summary>
public sealed record LostAndFoundUrlSampleResult(
    IReadOnlyList<LostAndFoundUrlResponse> Items,
    bool HasPreviousAudit,
    string? PreviousAuditId);

/// <summary>
/// TotalItems comes from a separate count query, not from the length of Items.
/// </summary>
public sealed record LostAndFoundUrlListResult(
    IReadOnlyList<LostAndFoundUrlResponse> Items,
    int TotalItems,
    bool HasPreviousAudit,
    string? PreviousAuditId);
