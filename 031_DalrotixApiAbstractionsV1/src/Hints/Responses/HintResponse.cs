/*
 * Carries one audit hint as an immutable value, with its current affected, indexable and
 * not-indexable URL counts alongside the previous ones.
 */
namespace Dalrotix.Api.Abstractions.V1.Hints.Responses;

/// <summary>
/// As a positional record, its constructor takes all nineteen values in this order, none optional,
/// and equality compares every one of them.
/// </summary>
public sealed record HintResponse(
    string UrlFilterId,
    string AuditId,
    string Title,
    string Description,
    string Severity,
    string Category,
    string WarningType,
    string Priority,
    decimal Coverage,
    int AffectedUrlsCount,
    decimal AffectedUrlsChange,
    int IndexableUrlsCount,
    int NotIndexableUrlsCount,
    decimal NotIndexableUrlsChange,
    int PreviousAffectedUrlsCount,
    int PreviousIndexableUrlsCount,
    int PreviousNotIndexableUrlsCount,
    string UrlType,
    string LearnMoreUrl);
