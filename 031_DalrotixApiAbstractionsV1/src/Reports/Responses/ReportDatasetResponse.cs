/*
 * Immutable record carrying a named table of column names and rows of nullable values, plus
 * rendering hints.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportDatasetResponse(
    string Name,
    string Description,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyList<string> SuggestedRenderings,
    string RenderingInstructions,
    string ProjectionType);
