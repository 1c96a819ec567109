/*
 * Immutable record pairing an enabled flag with a reason string.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportAvailabilityResponse(
    bool Enabled,
    string Reason);
