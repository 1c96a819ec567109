/*
 * Registers the version 1 hint routes under the "audits" prefix and optional base path.
 * AuthenticationFilter is attached to the whole group, so both endpoints run through it before
 * their handlers. The category route and the paged list route share the {auditId} segment, which
 * binds to each handler's auditId parameter.
 */
using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Hints;

public static class V1HintsEndpointsRegistrations
{
    /// <summary>
    /// Returns void, so the caller cannot configure the group further, unlike the health
    /// registration.
    /// </summary>
    public static void AddV1HintsEndpoints(this WebApplication app, string basePath = "")
    {
        var group = app.AddRouteGroup(
            prefix: "audits",
            apiVersion: 1,
            openApiName: "Hints",
            openApiSummary: "Hints",
            openApiDescription: "Hint read operations.",
            openApiTags: ["Hints"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        group.MapGetEndpoint(
            pattern: "/{auditId}/hints/categories",
            handler: HintsEndpointHandlers.ListCategories,
            openApiName: "ListHintCategories",
            openApiSummary: "List Hint Categories",
            openApiDescription: "Returns the distinct categories present in an audit's hints, each with a count, to drive the required category filter on the hint list.");

        group.MapGetEndpoint(
            pattern: "/{auditId}/hints",
            handler: HintsEndpointHandlers.List,
            openApiName: "ListHints",
            openApiSummary: "List Hints",
            openApiDescription: "Returns a paginated list of an audit's hints in a required category, with optional severity filter and sorting. Defaults to triggered hints only (affecting one or more URLs); use status=all for the full catalogue or status=passed for hints that did not fire.");
    }

    /// <summary>
    /// The tag name matches the group's openApiTags entry, so documentation groups these operations
    /// under it.
    /// </summary>
    public static OpenApiTag OpenApiTag()
    {
        return new OpenApiTag
        {
            Name = "Hints",
            Description = "Endpoints for reading audit hints."
        };
    }
}
