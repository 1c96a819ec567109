using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;

namespace Dalrotix.Api.Core.LostAndFound;

/// <summary>
/// A page of hints for an audit alongside the audit's previous-audit
/// pairing.
/// </summary>
/// <param name="Items">Page of <see cref="LostAndFoundHintResponse"/> rows.</param>
/// <param name="TotalItems">Total hints for the audit (across all pages).</param>
/// <param name="HasPreviousAudit"><c>true</c> when the source audit has a previous link.</param>
/// <param name="PreviousAuditId">
/// The previous audit's external string id when
/// <paramref name="HasPreviousAudit"/> is <c>true</c>; otherwise <c>null</c>.
/// </param>
public sealed record LostAndFoundHintListResult(
    IReadOnlyList<LostAndFoundHintResponse> Items,
    int TotalItems,
    bool HasPreviousAudit,
    string? PreviousAuditId);
