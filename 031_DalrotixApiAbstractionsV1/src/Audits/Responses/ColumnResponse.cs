/*
 * Record for one column's names, type label, filterable flag and optional integer Min and Max.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record ColumnResponse(
    string Name,
    string DisplayName,
    string Type,
    bool Filterable,
    int? Min,
    int? Max);
