using Dalrotix.Api.Abstractions.V1.Hints.Responses;

namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Use case result for a paginated list of URLs accessible within an audit.
/// </summary>
public sealed record AuditUrlListResult(IReadOnlyList<HintUrlResponse> Items, int TotalItems);
