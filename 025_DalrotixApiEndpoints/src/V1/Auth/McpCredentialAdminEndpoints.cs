using FluentValidation;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.Api.Auth;

namespace Dalrotix.Api.Endpoints.V1.Auth;

/// <summary>
/// Two extension methods are needed: AddMcpCredentialAdminServices registers the validator the
/// Create handler resolves, and MapMcpCredentialAdminEndpoints wires the routes, so both must be
/// called on the same host.
/// </summary>
public static class McpCredentialAdminEndpoints
{
    /// <summary>
    /// Registers the admin validator.
    /// </summary>
    public static IServiceCollection AddMcpCredentialAdminServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A singleton is enough because the validator keeps no per-request state and only builds
        // its rules once in the constructor.
        services.AddSingleton<IValidator<CreateMcpCredentialRequest>, CreateMcpCredentialValidator>();
        return services;
    }

    /// <summary>
    /// Maps the <c>/internal/mcp-credentials</c> admin endpoints. The handlers resolve
    /// <see cref="McpCredentialService"/> per request, so it must be registered on the host
    /// that maps them.
    /// </summary>
    public static IEndpointRouteBuilder MapMcpCredentialAdminEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet("/internal/mcp-credentials", McpCredentialAdminEndpointHandlers.List);
        app.MapPost("/internal/mcp-credentials", McpCredentialAdminEndpointHandlers.Create);
        // The clientId route value is bound by name to the Delete handler's clientId parameter;
        // renaming either breaks the binding.
        app.MapDelete("/internal/mcp-credentials/{clientId}", McpCredentialAdminEndpointHandlers.Delete);

        return app;
    }
}
