/*
 * Immutable record that holds only a report's slug, title and description.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportSummaryResponse(string Slug, string Title, string Description);
