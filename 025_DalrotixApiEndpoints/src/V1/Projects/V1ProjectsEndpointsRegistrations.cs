/*
 * Registers the seven project endpoints on one route group that carries the AuthenticationFilter,
 * so every route runs behind it. It returns the group so the caller can configure it further, and
 * OpenApiTag supplies the matching tag.
 */
using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Projects;

public static class V1ProjectsEndpointsRegistrations
{
    public static RouteGroupBuilder AddV1ProjectsEndpoints(this WebApplication app, string basePath = "")
    {
        RouteGroupBuilder group = app.AddRouteGroup(
            "projects",
            1,
            "Projects",
            "Projects",
            "Project management operations.",
            ["Projects"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        // The path / serves both List (GET) and Create (POST). The path /{id} serves Get, Update
        // and Delete, told apart by HTTP method, and the {id} segment binds to the handlers' id
        // parameter by name.
        group.MapGetEndpoint("/", ProjectsEndpointHandlers.List, "ListProjects", "List Projects",
            "Returns a paginated, searchable list of projects.");
        group.MapGetEndpoint("/{id}", ProjectsEndpointHandlers.Get, "GetProject", "Get Project",
            "Returns a single project by its id, including its schedule.");
        group.MapGetEndpoint("/{id}/settings", ProjectsEndpointHandlers.GetSettings, "GetProjectSettings", "Get Project Settings",
            "Returns a project's audit settings by its id.");
        group.MapPostEndpoint("/", ProjectsEndpointHandlers.Create, "CreateProject", "Create Project",
            "Creates a project. Does not start a crawl.");
        group.MapPatchEndpoint("/{id}", ProjectsEndpointHandlers.Update, "UpdateProject", "Update Project",
            "Partially updates a project's name, url, or description.");
        group.MapDeleteEndpoint("/{id}", ProjectsEndpointHandlers.Delete, "DeleteProject", "Delete Project",
            "Permanently deletes a project and its audits.");
        group.MapPatchEndpoint("/{id}/settings", ProjectsEndpointHandlers.UpdateSettings, "UpdateProjectSettings", "Update Project Settings",
            "Partially updates a project's audit settings.");

        // The group is returned only after all seven mappings, so the caller receives the complete
        // set.
        return group;
    }

    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "Projects",
        Description = "Endpoints for listing and managing projects."
    };
}
