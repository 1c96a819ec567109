/*
 * Immutable record holding a named count, its previous count and a change value.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportCountSeriesResponse(
    string Name,
    int Count,
    int PreviousCount,
    int Change);
