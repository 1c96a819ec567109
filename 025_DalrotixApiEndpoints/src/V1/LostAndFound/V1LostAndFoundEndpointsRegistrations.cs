/*
 * Registers the Lost and Found read endpoints on a route group that carries the
 * AuthenticationFilter, so both GET routes run behind it, and supplies the matching OpenAPI tag.
 */
using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.LostAndFound;

public static class V1LostAndFoundEndpointsRegistrations
{
    /// <summary>
    /// basePath is passed through to AddRouteGroup unchanged. Both routes take the audit id as the
    /// {auditId} segment, which binds to the handlers' auditId parameter by name.
    /// </summary>
    public static void AddV1LostAndFoundEndpoints(this WebApplication app, string basePath = "")
    {
        RouteGroupBuilder group = app.AddRouteGroup(
            "audits",
            1,
            "LostAndFound",
            "Lost and Found",
            "Audit comparison (Lost and Found) read operations.",
            ["Lost and Found"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        group.MapGetEndpoint("/{auditId}/lost-and-found/hints",
            LostAndFoundEndpointHandlers.ListHints,
            "ListLostAndFoundHints",
            "List Lost and Found Hint Changes",
            "Returns paginated hint-level changes between an audit and its previous audit.");

        group.MapGetEndpoint("/{auditId}/lost-and-found/urls",
            LostAndFoundEndpointHandlers.ListUrls,
            "ListLostAndFoundUrls",
            "List Lost and Found URL Changes",
            "Returns paginated URL-level changes between an audit and its previous audit.");
    }

    /// <summary>
    /// The tag name matches the tag string given to AddRouteGroup above.
    /// </summary>
    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "Lost and Found",
        Description = "Endpoints for audit-comparison (Lost and Found) data."
    };
}
