/*
 * Partially updates a project's audit settings. The body is validated, converted by
 * MapInputToDomain, and passed with the route id to IUpdateProjectSettingsService. The service's
 * result is returned through MapSettingsToResponse.From. A null result becomes a 404 problem with
 * code project_settings_not_found.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects;

namespace Dalrotix.Api.Endpoints.V1.Projects;

public static partial class ProjectsEndpointHandlers
{
    public static Results<Ok<DataResult<ProjectSettingsResponse>>, ValidationProblem, ProblemHttpResult> UpdateSettings(
        HttpContext httpContext,
        string id,
        ProjectSettingsInput? request)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Updating project settings {ProjectId}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(UpdateSettings), id);

        // A missing body is replaced by a default ProjectSettingsInput, so validation always has
        // an object to check.
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ProjectSettingsInput>>()
            .Validate(request ?? new ProjectSettingsInput());
        if (!validator.IsValid)
        {
            logger.Warning("[{Handler}] Validation failed", nameof(ProjectsEndpointHandlers) + "." + nameof(UpdateSettings));
            return TypedResults.ValidationProblem(validator.ToDictionary());
        }

        var service = httpContext.RequestServices.GetRequiredService<IUpdateProjectSettingsService>();
        // The same null fallback is repeated here, creating a second default instance, so the
        // service receives mapped defaults when no body was sent.
        ProjectSettings? settings = service.Execute(id, MapInputToDomain(request ?? new ProjectSettingsInput()));

        // Because validation comes first, an invalid body for an unknown project gets a validation
        // problem rather than this 404.
        if (settings is null)
        {
            logger.Warning("[{Handler}] Project settings {ProjectId} not found",
                nameof(ProjectsEndpointHandlers) + "." + nameof(UpdateSettings), id);
            return TypedResults.Problem(
                detail: "Project settings not found.",
                title: "Not Found",
                statusCode: StatusCodes.Status404NotFound,
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_settings_not_found" });
        }

        logger.Information("[{Handler}] Project settings updated {ProjectId}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(UpdateSettings), id);

        return TypedResults.Ok(MapSettingsToResponse.From(settings));
    }
}
