using System.Text.Json.Nodes;
using Dalrotix.Api.Abstractions.V1.History.Requests;

namespace Dalrotix.Api.Core.History;

/// <summary>
/// Historical audit summaries of a project.
/// </summary>
public interface IHistoryService
{
    HistoryListResult List(ListHistoryRequest request);

    JsonObject? Get(GetHistoryRequest request);
}
