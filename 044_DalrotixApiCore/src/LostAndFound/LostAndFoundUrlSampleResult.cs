using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;

namespace Dalrotix.Api.Core.LostAndFound;

/// <summary>
/// Result returned by the lost-and-found URL sampler.
/// </summary>
/// <param name="Items">The sampled URL responses.</param>
/// <param name="HasPreviousAudit">Whether the current audit has a previous audit.</param>
/// <param name="PreviousAuditId">The previous audit identifier when available.</param>
public sealed record LostAndFoundUrlSampleResult(
    IReadOnlyList<LostAndFoundUrlResponse> Items,
    bool HasPreviousAudit,
    string? PreviousAuditId);
