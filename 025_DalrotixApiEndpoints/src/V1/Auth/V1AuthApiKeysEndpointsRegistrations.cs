namespace Dalrotix.Api.Endpoints.V1.Auth;

using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

/// <summary>
/// API version 1 API-key management endpoints.
/// </summary>
public static class V1AuthApiKeysEndpointsRegistrations
{
    /// <summary>
    /// Registers the API-key management endpoints and returns the route group.
    /// </summary>
    /// <param name="app">Application to register endpoints against.</param>
    /// <param name="basePath">Optional base path prefix.</param>
    /// <returns>The route group builder for further configuration if needed.</returns>
    public static RouteGroupBuilder AddV1AuthApiKeysEndpoints(this WebApplication app, string basePath = "")
    {
        // Routes live under "auth/api-keys" on API version 1, with an optional base path prefix.
        var group = app.AddRouteGroup("auth/api-keys", 1, "ApiKeys", "API Keys", "API-key management operations.", ["API Keys"], basePath).AddEndpointFilter<AuthenticationFilter>();

        group.MapGetEndpoint(
            "/",
            AuthApiKeyEndpointHandlers.List,
            "ListApiKeys",
            "List API Keys",
            "Returns the current subject's API keys.");

        group.MapPostEndpoint(
            "/",
            AuthApiKeyEndpointHandlers.Create,
            "CreateApiKey",
            "Create API Key",
            "Creates an API key and returns its one-time secret.");

        group.MapDeleteEndpoint(
            "/{keyId}",
            AuthApiKeyEndpointHandlers.Revoke,
            "RevokeApiKey",
            "Revoke API Key",
            "Revokes an API key by id.");

        // Regenerating keeps the key id and issues a new secret, which replaces the old one.
        group.MapPostEndpoint(
            "/{keyId}/regenerate",
            AuthApiKeyEndpointHandlers.Regenerate,
            "RegenerateApiKey",
            "Regenerate API Key",
            "Issues a new secret for an API key.");

        return group;
    }

    /// <summary>
    /// Creates the OpenAPI tag document for the API-key endpoints.
    /// </summary>
    /// <returns>The OpenAPI tag definition.</returns>
    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "API Keys",
        Description = "Endpoints for managing API keys."
    };
}
