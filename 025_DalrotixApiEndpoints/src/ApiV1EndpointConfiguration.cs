/*
 * Sets up version 1 of the HTTP API in two phases. AddV1ApiEndpoints runs on the service
 * collection before the app is built and registers versioning options, OpenAPI document settings
 * limited to v1 routes, and the FluentValidation validators found in the assembly containing
 * IAssemblyMarker. MapV1ApiEndpoints runs on the built WebApplication and attaches each feature
 * area's routes under a shared base path. The nested OpenApi class supplies the document metadata
 * and one tag per feature area.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using FluentValidation;

namespace Dalrotix.Api.Endpoints;

using System.ComponentModel.DataAnnotations;
using Dalrotix.Api.Endpoints.V1.Auth;
using Dalrotix.Api.Common.Endpoints;
using Dalrotix.Api.Common.OpenApi;
using Dalrotix.Api.Endpoints.V1.Audits;
using Dalrotix.Api.Endpoints.V1.Hints;
using Dalrotix.Api.Endpoints.V1.History;
using Dalrotix.Api.Endpoints.V1.Insights;
using Dalrotix.Api.Endpoints.V1.LostAndFound;
using Dalrotix.Api.Endpoints.V1.Projects;
using Dalrotix.Api.Endpoints.V1.Reports;
using Dalrotix.Api.Endpoints.V1.Health;
using Dalrotix.Api.Endpoints.V1.Schedules;
using Dalrotix.Api.Endpoints.V1.Urls;

public static class ApiV1EndpointConfiguration
{
    public static IServiceCollection AddV1ApiEndpoints(this IServiceCollection services)
    {
        services.AddApiVersioningOptions();

        // The predicate keeps only API descriptions whose relative path begins with "api/v1",
        // ignoring case, so "API/V1/projects" is kept and "api/v2/projects" is dropped. A
        // description with no relative path gives null, which ?? false turns into exclusion.
        services.AddOpenApiOptions(OpenApi.Info, OpenApi.Tags, description => description.RelativePath?.StartsWith("api/v1", StringComparison.OrdinalIgnoreCase) ?? false);

        // Add FluentValidation validators from the Endpoints assembly
        services.AddValidatorsFromAssemblyContaining<IAssemblyMarker>();

        return services;
    }


    /// <summary>
    /// basePath defaults to empty and is passed unchanged to every feature area's registration, so
    /// all v1 routes share the same prefix.
    /// </summary>
    public static WebApplication MapV1ApiEndpoints(this WebApplication app, string basePath = "")
    {
        app.AddV1ProjectsEndpoints(basePath);
        app.AddV1HistoryEndpoints(basePath);
        app.AddV1AuditsEndpoints(basePath);
        app.AddV1SchedulesEndpoints(basePath);
        app.AddV1HintsEndpoints(basePath);
        app.AddV1InsightsEndpoints(basePath);
        app.AddV1UrlsEndpoints(basePath);
        app.AddV1LostAndFoundEndpoints(basePath);
        app.AddV1HealthEndpoints(basePath);  // Add health endpoint
        app.AddV1ReportsEndpoints(basePath);
        app.AddV1AuthApiKeysEndpoints(basePath);
        return app;
    }

    public static class OpenApi
    {
        /// <summary>
        /// Both properties are expression-bodied, so each read builds a new info object or tag list
        /// rather than returning a cached one.
        /// </summary>
        public static Microsoft.OpenApi.OpenApiInfo Info => OpenApiInfo();
        public static List<Microsoft.OpenApi.OpenApiTag> Tags => OpenApiTags();

        private static Microsoft.OpenApi.OpenApiInfo OpenApiInfo() => new()
        {
            Title = "Dalrotix API",
            Version = "v1",
            Description = "The Dalrotix API for managing projects, audits, and audit data.",
            Contact = new Microsoft.OpenApi.OpenApiContact()
            {
                Name = "Dalrotix",
                Email = "support@vendor.example",
                Url = new Uri("https://vendor.example/support")
            },
        };

        /// <summary>
        /// Holds one tag per feature area, in the same order as MapV1ApiEndpoints maps them. A new
        /// area therefore needs an entry in both places.
        /// </summary>
        private static List<Microsoft.OpenApi.OpenApiTag> OpenApiTags() =>
        [
            V1ProjectsEndpointsRegistrations.OpenApiTag(),
            V1HistoryEndpointsRegistrations.OpenApiTag(),
            V1AuditsEndpointsRegistrations.OpenApiTag(),
            V1SchedulesEndpointsRegistrations.OpenApiTag(),
            V1HintsEndpointsRegistrations.OpenApiTag(),
            V1InsightsEndpointsRegistrations.OpenApiTag(),
            V1UrlsEndpointsRegistrations.OpenApiTag(),
            V1LostAndFoundEndpointsRegistrations.OpenApiTag(),
            V1HealthEndpointsRegistrations.OpenApiTag(),  // Add health tag
            V1ReportsEndpointsRegistrations.OpenApiTag(),
            V1AuthApiKeysEndpointsRegistrations.OpenApiTag(),
        ];
    }
}
