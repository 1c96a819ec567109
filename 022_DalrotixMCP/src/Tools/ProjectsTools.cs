/*
 * Serves the project_list MCP tool, which lists the account's projects page by page with an
 * optional search term. The method logs the call, builds a ListProjectsRequest and passes it to
 * McpValidation.Ensure. It then asks IProjectService for the page and wraps the items with
 * pagination metadata in a PageResult. Its dependencies are method parameters, so the class keeps
 * no state between calls.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Projects;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing projects, the root every other tool's ids come from.
/// </summary>
[McpServerToolType]
public sealed class ProjectsTools
{
    /// <summary>
    /// Returns the account's projects, optionally filtered by a search term.
    /// </summary>
    [McpServerTool(
        Name = "project_list",
        Title = "List projects",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this first to resolve which project the user means, or to find a projectId for the project_* tools.\r\n"
            + "Returns a paged data[] of projects (projectId, name, createdAt, lastAuditedAt) plus pagination.\r\n"
            + "Pass search to match a project name or URL the user gave.\r\n"
            + "Do not use for creating, changing, or deleting projects, or inventing a projectId."
    )]
    [RequiresScope(AuthScopes.ProjectsRead)]
    public static PageResult<ProjectListItemResponse> ListProjects(
        ILogger logger,
        IValidator<ListProjectsRequest> validator,
        IProjectService projects,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description("Optional search term matched against project names and URLs.")] string? search = null
    )
    {
        logger = logger.ForContext<ProjectsTools>();
        // The search term itself is kept out of the log; only whether one was given is recorded.
        logger.Information(
            "page {Page} page_size {PageSize} search {HasSearch}",
            page,
            pageSize,
            search is not null
        );

        // Page and pageSize defaults of 1 and 20 reach the request when the client omits them.
        var request = new ListProjectsRequest(page, pageSize, search);
        McpValidation.Ensure(validator, request);

        // The service call sits outside any try block, so every exception it raises reaches the
        // MCP host unchanged.
        ProjectListResult result = projects.List(request);
        // Rounds up so a partial last page counts; zero items give zero pages.
        var totalPages =
            result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
        // Page and pageSize are echoed from the arguments, and only the item list and total come
        // from the service.
        return new PageResult<ProjectListItemResponse>(
            result.Items,
            new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
        );
    }
}
