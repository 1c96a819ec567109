/*
 * Deletes a project by id and maps the service's outcome to an HTTP answer: 204 No Content on
 * success, otherwise a problem response chosen by the failure reason. No validation runs; the
 * route id goes straight to IDeleteProjectService.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Core.Projects;

namespace Dalrotix.Api.Endpoints.V1.Projects;

public static partial class ProjectsEndpointHandlers
{
    public static Results<NoContent, ValidationProblem, ProblemHttpResult> Delete(
        HttpContext httpContext,
        string id)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Deleting project {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Delete), id);

        var service = httpContext.RequestServices.GetRequiredService<IDeleteProjectService>();
        var outcome = service.Execute(id);

        if (!outcome.Deleted)
        {
            // A not-found outcome is not logged here. Every other failure, including one with a
            // null reason, is logged as a warning.
            if (outcome.Reason != ProjectDeleteFailureReason.NotFound)
            {
                logger.Warning(
                    "[{Handler}] Project {ProjectId} delete failed with expected reason {Reason}",
                    nameof(ProjectsEndpointHandlers) + "." + nameof(Delete),
                    id, outcome.Reason);
            }

            // A null reason is treated as Failed. NotFound maps to 404 project_not_found, NotEmpty
            // to 409 project_not_empty, and any other reason, Failed included, to 500
            // project_delete_failed.
            return (outcome.Reason ?? ProjectDeleteFailureReason.Failed) switch
            {
                ProjectDeleteFailureReason.NotFound => TypedResults.Problem(
                    detail: "Project not found.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Not Found",
                    extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" }),
                ProjectDeleteFailureReason.NotEmpty => TypedResults.Problem(
                    detail: "Project cannot be deleted because it is not empty.",
                    statusCode: StatusCodes.Status409Conflict,
                    title: "Conflict",
                    extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_empty" }),
                _ => TypedResults.Problem(
                    detail: "Project could not be deleted.",
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "Delete failed",
                    extensions: new Dictionary<string, object?> { ["error_code"] = "project_delete_failed" })
            };
        }

        // Reached only when outcome.Deleted is true; the success response has no body.
        logger.Information("[{Handler}] Project {ProjectId} deleted", nameof(ProjectsEndpointHandlers) + "." + nameof(Delete), id);
        return TypedResults.NoContent();
    }
}
