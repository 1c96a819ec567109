/*
 * Registers the version 1 health route group under the optional base path and maps a single GET at
 * its root to HealthEndpointHandlers.Get with OpenAPI metadata. No authentication filter is
 * attached, which matches the endpoint's unauthenticated description.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Health;

public static class V1HealthEndpointsRegistrations
{
    public static RouteGroupBuilder AddV1HealthEndpoints(this WebApplication app, string basePath = "")
    {
        var group = app.AddRouteGroup(
            prefix: "health",
            apiVersion: 1,
            openApiName: "Health",
            openApiSummary: "Health",
            openApiDescription: "Service health check.",
            openApiTags: ["Health"],
            basePath: basePath);

        group.MapGetEndpoint(
            pattern: "/",
            handler: HealthEndpointHandlers.Get,
            openApiName: "GetHealth",
            openApiSummary: "Health Check",
            openApiDescription: "Returns the API service status. Unauthenticated.");

        // The group is returned, so the caller can attach filters or further metadata.
        return group;
    }

    public static OpenApiTag OpenApiTag()
    {
        return new OpenApiTag { Name = "Health", Description = "Service health-check endpoint." };
    }
}
