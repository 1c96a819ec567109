/*
 * Exposes the OpenAPI JSON document under the v1 API path and serves a Scalar reference page for
 * it at the docs path.
 */
using Microsoft.AspNetCore.Builder;
using Scalar.AspNetCore;

namespace Dalrotix.Api.Common.OpenApi;

public static class ApiDocsExtensions
{
    public static WebApplication MapV1ApiDocs(this WebApplication app)
    {
        app.MapOpenApi("/api/v1/openapi.json");
            
        app.MapScalarApiReference(
            "/api/docs",
            options =>
            {
            });

        return app;
    }
}
