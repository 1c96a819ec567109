/*
 * Record pairing a group label with a read-only list of column records.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record ColumnGroupResponse(
    string Group,
    IReadOnlyList<ColumnResponse> Columns);
