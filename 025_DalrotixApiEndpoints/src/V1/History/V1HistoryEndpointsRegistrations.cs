/*
 * Registers the history routes under a projects route group for API version 1, adds
 * AuthenticationFilter to every endpoint in that group, and supplies the matching OpenAPI tag.
 */
using Dalrotix.Api.Auth;
using Dalrotix.Api.Common.Extensions;
using Microsoft.OpenApi;

namespace Dalrotix.Api.Endpoints.V1.History;

public static class V1HistoryEndpointsRegistrations
{
    public static void AddV1HistoryEndpoints(this WebApplication app, string basePath = "")
    {
        var group = app.AddRouteGroup(
            prefix: "projects",
            apiVersion: 1,
            openApiName: "History",
            openApiSummary: "History",
            openApiDescription: "Historical audit-data read operations.",
            openApiTags: ["History"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        // The route segment names projectId and historyId match the handler parameters of the same
        // names; the group's prefix comes before this pattern.
        group.MapGetEndpoint(
            pattern: "/{projectId}/history",
            handler: HistoryEndpointHandlers.List,
            openApiName: "ListHistory",
            openApiSummary: "List Historical Data",
            openApiDescription: "Returns a paginated list of a project's completed-audit history snapshots (summary metrics), newest first.");

        group.MapGetEndpoint(
            pattern: "/{projectId}/history/{historyId}",
            handler: HistoryEndpointHandlers.Get,
            openApiName: "GetHistory",
            openApiSummary: "Get Historical Data Detail",
            openApiDescription: "Returns a single history snapshot's full detail, including dictionary breakdowns and per-category hint summaries.");
    }

    /// <summary>
    /// Name is the same History string given to openApiTags on the group above, so this description
    /// pairs with those operations.
    /// </summary>
    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "History",
        Description = "Endpoints for reading a project's historical audit data."
    };
}
