/*
 * Immutable record of score, hint and URL count changes measured against an earlier audit.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditComparisonResponse(
    string PreviousAuditId,
    int OverallScoreChange,
    int HintsChange,
    int UrlsChange);
