using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Urls;

/// <summary>
/// Registration methods for V1 URLs endpoints.
/// </summary>
public static class V1UrlsEndpointsRegistrations
{
    /// <summary>
    /// Adds the V1 URLs endpoints to the specified application instance.
    /// </summary>
    public static void AddV1UrlsEndpoints(this WebApplication app, string basePath = "")
    {
        // Both endpoints share the audits group, so their routes sit under the audits prefix with
        // version 1 and basePath applied by AddRouteGroup.
        var group = app.AddRouteGroup(
            "audits",
            1,
            "Urls",
            "URLs",
            "Audit URL-data operations.",
            ["URLs"],
            basePath).AddEndpointFilter<AuthenticationFilter>();

        // The query is a POST because the filter tree, columns and sort are sent in the request
        // body.
        group.MapPostEndpoint(
            "/{auditId}/urls/query",
            UrlsEndpointHandlers.Query,
            "QueryUrls",
            "Query URLs",
            "Runs a structured filter/columns/sort/cursor query over an audit's URL data.");

        // This route shares its prefix with the query route but uses GET, so the two do not
        // collide.
        group.MapGetEndpoint(
            "/{auditId}/urls",
            UrlsEndpointHandlers.Get,
            "GetUrl",
            "Get URL Detail",
            "Returns a single URL's full column set by url or url_hash.");
    }

    /// <summary>
    /// Returns the OpenAPI tag for the URLs module.
    /// </summary>
    public static OpenApiTag OpenApiTag() =>
        new()
        {
            Name = "URLs",
            Description = "Endpoints for querying audit URL data."
        };
}
