using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Health;

public static class V1HealthEndpointsRegistrations
{
    /// <summary>
    /// Returns the group so the caller can attach further conventions, for example to leave it
    /// unauthenticated as its description states.
    /// </summary>
    public static RouteGroupBuilder AddV1HealthEndpoints(this WebApplication app, string basePath = "")
    {
        var group = app.AddRouteGroup(
            pathPrefix: "health",
            version: 1,
            name: "Health",
            tag: "Health",
            description: "Service health check.",
            tags: ["Health"],
            basePath: basePath);

        // Root template under the health prefix, so the route is the versioned health path itself.
        group.MapGetEndpoint(
            template: "/",
            handler: HealthEndpointHandlers.Get,
            operationId: "GetHealth",
            summary: "Health Check",
            description: "Returns the API service status. Unauthenticated.");

        return group;
    }

    public static OpenApiTag OpenApiTag()
    {
        return new OpenApiTag { Name = "Health", Description = "Service health-check endpoint." };
    }
}
