using Asp.Versioning;
using Asp.Versioning.Builder;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Api.Common.Extensions;

/// <summary>
/// Provides extension methods for configuring and registering API endpoints and route groups on a WebApplication
/// instance.
/// </summary>
/// <remarks>These extension methods simplify the process of defining HTTP endpoints and organizing them into
/// groups within an ASP.NET Core application. They enable fluent configuration of route prefixes, OpenAPI metadata, API
/// versioning, and tags, streamlining endpoint setup for both REST and documentation scenarios. All methods are
/// intended for use during application startup and should be called on a <see cref="WebApplication"/>
/// instance.</remarks>
public static class WebApplicationExtensions {
    /// <summary>
    /// Maps an HTTP GET endpoint to the specified route group with the given pattern, handler, and OpenAPI metadata.
    /// </summary>
    /// <remarks>The returned endpoint convention builder can be further customized using additional
    /// extension methods, such as to add filters or configure OpenAPI operations. This method is typically used to
    /// register endpoints in an ASP.NET Core application's routing pipeline.</remarks>
    /// <param name="group">The route group builder to which the endpoint will be added. Cannot be null.</param>
    /// <param name="pattern">The route pattern that specifies the path to match for the endpoint. Must be a valid route syntax and cannot be
    /// null or empty.</param>
    /// <param name="handler">The delegate that handles requests for the specified route. Cannot be null.</param>
    /// <param name="openApiName">The name of the operation to be used as the unique identifier in the generated OpenAPI document. Cannot be null or
    /// empty.</param>
    /// <param name="openApiSummary">A brief summary of the endpoint for inclusion in OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint for inclusion in OpenAPI documentation. Cannot be null or empty.</param>
    /// <returns>An IEndpointConventionBuilder that can be used to further customize the endpoint, such as adding filters or
    /// metadata.</returns>
    public static IEndpointConventionBuilder MapGetEndpoint(
        this RouteGroupBuilder group, 
        [StringSyntax("Route")]string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // The name becomes the OpenAPI operation id and must be unique across the document, or
        // generation and link generation by name fail.
        return group.MapGet(pattern, handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary);
    }

    /// <summary>
    /// Registers an HTTP POST endpoint in the specified route group with the provided pattern, handler, and OpenAPI
    /// metadata.
    /// </summary>
    /// <remarks>This method is typically used to define endpoints in an ASP.NET Core application's routing
    /// setup, ensuring that OpenAPI/Swagger documentation is properly generated for the endpoint.</remarks>
    /// <param name="group">The route group builder to which the POST endpoint will be added. Cannot be null.</param>
    /// <param name="pattern">The route pattern that defines the endpoint's path. Cannot be null.</param>
    /// <param name="handler">The delegate that processes requests to the endpoint. Cannot be null.</param>
    /// <param name="openApiName">The name of the operation as it will appear in the generated OpenAPI documentation. Cannot be null or
    /// empty.</param>
    /// <param name="openApiSummary">A brief summary of the endpoint's purpose for OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint's functionality for OpenAPI documentation. Cannot be null or
    /// empty.</param>
    /// <returns>An endpoint convention builder that can be used to further customize the POST endpoint, such as adding
    /// filters or metadata.</returns>
    public static IEndpointConventionBuilder MapPostEndpoint(
        this RouteGroupBuilder group,
        [StringSyntax("Route")] string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // Same as the GET shortcut; no request body type is declared, so the request shape comes
        // from the handler's parameters.
        return group.MapPost(pattern, handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary);
    }

    /// <summary>
    /// Maps an HTTP POST endpoint to the specified route group and configures its OpenAPI request and response
    /// metadata.
    /// </summary>
    /// <typeparam name="TResponse">The type representing the response body that the endpoint accepts as its request payload. This type is used
    /// for OpenAPI documentation and content negotiation.</typeparam>
    /// <param name="group">The route group builder to which the endpoint will be added.</param>
    /// <param name="pattern">The route pattern that defines the endpoint's path. This value is trimmed and may include route parameters and
    /// constraints.</param>
    /// <param name="handler">The delegate that processes requests to the endpoint.</param>
    /// <param name="openApiName">The name of the endpoint as it will appear in generated OpenAPI documentation.</param>
    /// <param name="openApiSummary">A brief summary of the endpoint's functionality for OpenAPI documentation.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint's functionality for OpenAPI documentation.</param>
    /// <returns>An convention builder that can be used to further customize the endpoint, such as adding filters or
    /// additional metadata.</returns>
    public static IEndpointConventionBuilder MapPostEndpoint<TResponse>(
        this RouteGroupBuilder group,
        [StringSyntax("Route")] string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // TResponse is declared as the JSON request body, overriding what is inferred from the
        // handler; despite its name it describes input, not the response.
        return group.MapPost(pattern, handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary)
            .Accepts<TResponse>(contentType: "application/json");
    }

    /// <summary>
    /// Maps an HTTP DELETE endpoint to the specified route group and configures OpenAPI metadata.
    /// </summary>
    /// <param name="group">The route group builder to which the DELETE endpoint will be added.</param>
    /// <param name="pattern">The route pattern that defines the endpoint path. Must be a valid route syntax.</param>
    /// <param name="handler">The delegate that processes requests to the endpoint.</param>
    /// <param name="openApiName">The name of the endpoint as it will appear in generated OpenAPI documentation.</param>
    /// <param name="openApiSummary">A concise summary of the endpoint's purpose for OpenAPI documentation.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint for OpenAPI documentation.</param>
    /// <returns>An endpoint convention builder that can be used to further customize the DELETE endpoint.</returns>
    public static IEndpointConventionBuilder MapDeleteEndpoint(
        this RouteGroupBuilder group,
        [StringSyntax("Route")] string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // Names must stay unique across all endpoints, whatever the HTTP method.
        return group.MapDelete(pattern, handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary);
    }

    /// <summary>
    /// Maps an HTTP PUT endpoint to the specified route group and configures its OpenAPI metadata.
    /// </summary>
    /// <param name="group">The route group builder to which the PUT endpoint will be added. Cannot be null.</param>
    /// <param name="pattern">The route pattern that defines the endpoint path and parameters. Cannot be null or empty.</param>
    /// <param name="handler">The delegate that handles requests to the endpoint. Cannot be null.</param>
    /// <param name="openApiName">The name of the endpoint as it will appear in generated OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiSummary">A short summary of the endpoint's purpose for OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint's functionality for OpenAPI documentation. Cannot be null or empty.</param>
    /// <returns>An endpoint convention builder that can be used to further customize the endpoint, such as adding filters or
    /// metadata.</returns>
    public static IEndpointConventionBuilder MapPutEndpoint(
        this RouteGroupBuilder group,
        [StringSyntax("Route")] string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // Unlike the POST overload, no request body type is declared here.
        return group.MapPut(pattern, handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary);
    }

    /// <summary>
    /// Registers an HTTP PATCH endpoint in the specified route group with the provided pattern, handler, and OpenAPI
    /// metadata.
    /// </summary>
    /// <remarks>This method is typically used to add PATCH endpoints to an ASP.NET Core application's
    /// routing setup, ensuring that OpenAPI (Swagger) documentation is properly generated for the endpoint.</remarks>
    /// <param name="group">The route group to which the PATCH endpoint will be added. Cannot be null.</param>
    /// <param name="pattern">The route pattern that defines the endpoint's URI path. Cannot be null or empty.</param>
    /// <param name="handler">The delegate that handles requests to the patch endpoint. Cannot be null.</param>
    /// <param name="openApiName">The name of the endpoint as it will appear in generated OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiSummary">A short summary of the endpoint's purpose for OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint for OpenAPI documentation. Cannot be null or empty.</param>
    /// <returns>An IEndpointConventionBuilder that can be used to further customize the endpoint, such as adding filters or metadata.</returns>
    public static IEndpointConventionBuilder MapPatchEndpoint(
        this RouteGroupBuilder group,
        [StringSyntax("Route")] string pattern,
        Delegate handler,
        string openApiName,
        string openApiSummary,
        string openApiDescription) {
        // MapMethods takes the verb as a string; "PATCH" must be upper case to match how the
        // request method is compared.
        return group.MapMethods(pattern, ["PATCH"], handler)
            .WithName(openApiName)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary);
    }
    /// <summary>
    /// Creates a new route group with the specified prefix and API versioning configuration for the application.
    /// </summary>
    /// <remarks>The returned route group is configured for OpenAPI documentation via the provided summary,
    /// description, and tags. Use this method to group related endpoints under a common API version and route prefix,
    /// which can help with versioning, documentation, and organization.</remarks>
    /// <param name="app">The web application to which the route group will be added. This parameter cannot be null.</param>
    /// <param name="prefix">The URL prefix that all routes in the group will share. Must be a valid route fragment and cannot be null.</param>
    /// <param name="apiVersion">The major API version to associate with the route group. Determines which API version the endpoints will be
    /// documented under.</param>
    /// <param name="openApiName">The name of the OpenAPI operation for documentation purposes. Cannot be null or empty.</param>
    /// <param name="openApiSummary">A short summary of the endpoint group for OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiDescription">A detailed description of the endpoint group for OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="openApiTags">An array of tags used to categorize endpoints in the OpenAPI documentation. Cannot be null or empty.</param>
    /// <param name="basePath">An optional base path to prepend to the prefix</param>
    /// <returns>A RouteGroupBuilder instance representing the configured route group with versioning and documentation metadata.</returns>
    public static RouteGroupBuilder AddRouteGroup(
        this WebApplication app,
        [StringSyntax("Route")] string prefix,
        int apiVersion,
        string openApiName,
        string openApiSummary,
        string openApiDescription,
        string[] openApiTags,
        string basePath = "") {
        // Each group gets its own version set holding a single major version, for example
        // apiVersion 2 gives version 2.0, and responses report supported versions.
        var apiVersionSet = app.NewApiVersionSet()
            .HasApiVersion(new ApiVersion(apiVersion))
            .ReportApiVersions()
            .Build();

        // With basePath "/api/" and prefix "/users" this yields "/api/users"; exactly one
        // separator is kept, while an empty basePath uses prefix unchanged.
        var fullBasePath = string.IsNullOrEmpty(basePath)
            ? prefix
            : $"{basePath.TrimEnd('/')}/{prefix.TrimStart('/')}";

        // Tags and the version set flow down to every endpoint in the group; the group name
        // follows the same uniqueness rule as endpoint names.
        return app.MapGroup(fullBasePath)
            .WithApiVersionSet(apiVersionSet)
            .WithDescription(openApiDescription)
            .WithSummary(openApiSummary)
            .WithName(openApiName)
            .WithTags(openApiTags);
    }

    /// <summary>
    /// Creates a new sub-route group with the specified prefix, relative to an existing parent route group.
    /// The returned <see cref="RouteGroupBuilder"/> inherits the configuration of its parent and can be further
    /// customized with OpenAPI metadata and additional endpoints.
    /// </summary>
    /// <remarks>Use this method to organize endpoints hierarchically under the parent's versioning and documentation metadata.
    /// This is useful for grouping related endpoints, such as path-based sections, under a common prefix.</remarks>
    /// <param name="parentGroup">The parent <see cref="RouteGroupBuilder"/> representing the base endpoint group to which the sub-route group
    /// is added. Cannot be null.</param>
    /// <param name="prefix">The URL prefix for the new sub-route group, relative to the parent group. Must be provided as a route syntax
    /// string. Cannot be null or empty.</param>
    /// <param name="apiVersion">The major API version of the sub-route group; the group takes its version set from the parent.</param>
    /// <returns>A <see cref="RouteGroupBuilder"/> configured with the specified prefix and ready for further customization.</returns>
    public static RouteGroupBuilder AddSubRouteGroup(
        this RouteGroupBuilder parentGroup,
        [StringSyntax("Route")] string prefix,
        int apiVersion) {
        // apiVersion is not applied; the sub-group inherits only the parent's version set and
        // metadata.
        return parentGroup.MapGroup(prefix);
    }
}
