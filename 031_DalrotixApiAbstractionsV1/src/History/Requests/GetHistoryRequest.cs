/*
 * Immutable request that identifies one history entry by its project and history identifiers.
 */
namespace Dalrotix.Api.Abstractions.V1.History.Requests;

public sealed record GetHistoryRequest(
    string ProjectId,
    string HistoryId
);
