using Dalrotix.Api.Abstractions.V1.Hints.Responses;

namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Use case result for a sampled set of URLs from an audit's URL list.
/// </summary>
public sealed record AuditUrlSampleResult(IReadOnlyList<HintUrlResponse> Items);
