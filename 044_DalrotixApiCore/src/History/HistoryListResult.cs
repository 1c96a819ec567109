using System.Text.Json.Nodes;

namespace Dalrotix.Api.Core.History;

/// <summary>Paginated history-list result carrying the page of records alongside the total filtered count.</summary>
/// <param name="Items">Page of serialized history records after pagination.</param>
/// <param name="TotalItems">Count of all matching history records before pagination.</param>
public sealed record HistoryListResult(IReadOnlyList<JsonObject> Items, int TotalItems);
