/*
 * Reads a project's audit settings by id and returns them through MapSettingsToResponse.From. When
 * IGetProjectSettingsService returns null, it answers with a 404 problem, code
 * project_settings_not_found. There is no validation step, so the route id goes to the service as
 * given.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects;

namespace Dalrotix.Api.Endpoints.V1.Projects;

public static partial class ProjectsEndpointHandlers
{
    public static Results<Ok<DataResult<ProjectSettingsResponse>>, ValidationProblem, ProblemHttpResult> GetSettings(
        HttpContext httpContext,
        string id)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Getting project settings {ProjectId}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(GetSettings), id);

        IGetProjectSettingsService service = httpContext.RequestServices.GetRequiredService<IGetProjectSettingsService>();
        ProjectSettings? settings = service.Execute(id);

        // Any null from the service becomes this 404; the handler cannot tell why the settings are
        // absent.
        if (settings is null)
        {
            logger.Warning("[{Handler}] Project settings {ProjectId} not found",
                nameof(ProjectsEndpointHandlers) + "." + nameof(GetSettings), id);
            return TypedResults.Problem(
                detail: "Project settings not found.",
                title: "Not Found",
                statusCode: StatusCodes.Status404NotFound,
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_settings_not_found" });
        }

        logger.Information("[{Handler}] Found project settings {ProjectId}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(GetSettings), id);
        // The mapper's result is passed to Ok as is, so it must be a
        // DataResult<ProjectSettingsResponse> to match the declared result type.
        return TypedResults.Ok(MapSettingsToResponse.From(settings));
    }
}
