/*
 * Returns a project's history snapshots a page at a time; each snapshot is a JsonObject of metrics
 * passed through from the history service without reshaping. The method scopes the logger to this
 * class, logs the project and paging arguments, builds a request carrying optional start-date
 * bounds and sort settings, validates it, and then queries the service. A missing project becomes
 * an MCP error through McpErrorCatalogue, and any other exception propagates as thrown.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using FluentValidation;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.History.Requests;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.History;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing a project's historical snapshots — the metrics
/// recorded for each completed audit.
/// </summary>
[McpServerToolType]
public sealed class HistoryTools
{
    /// <summary>
    /// Returns paginated, date-filtered history snapshots for a project.
    /// </summary>
    [McpServerTool(
        Name = "project_history_list",
        Title = "List history",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user wants historical metric trends across completed audits for a project.\r\n"
            + "Returns a paged list of snapshot objects with snake_case metric keys (site_score, internal_links, crawl_depth, start_date, …).\r\n"
            + "Each snapshot carries audit_id, has_previous, and previous_audit_id for drilling into either audit with the audit_* tools; has_previous false means it is the earliest snapshot.\r\n"
            + "Present trends across snapshots rather than only the latest value.\r\n"
            + "Do not use for live crawl control or inventing a projectId.\r\n"
            + "Requires projectId from project_list.data[].projectId."
    )]
    [RequiresScope("audits:read")]
    public static PageResult<JsonObject> ListHistory(
        ILogger logger,
        IValidator<ListHistoryRequest> validator,
        IHistoryService history,
        [Description(
            "The project id: a 32-character lowercase hex UUID. Obtain it from project_list.data[].projectId "
                + "(legacy data[].id is the same value). If you don't have one, call project_list first or ask the "
                + "user which project — never invent a project id."
        )]
            string projectId,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description(
            "Optional inclusive lower bound on the snapshot start date (ISO 8601, e.g. 2026-01-01T00:00:00)."
        )]
            DateTime? startDateFrom = null,
        [Description(
            "Optional inclusive upper bound on the snapshot start date (ISO 8601)."
        )]
            DateTime? startDateTo = null,
        [Description(
            "Optional sort field; only start_date is supported."
        )]
            string? sort = null,
        [Description("Optional sort order: asc or desc.")] string? order = null
    )
    {
        logger = logger.ForContext<HistoryTools>();
        // The date bounds, sort and order are not logged; only the project and paging values are.
        logger.Information(
            "project_id {ProjectId} page {Page} page_size {PageSize}",
            projectId,
            page,
            pageSize
        );

        // Date bounds, sort and order stay null when the client omits them and are passed to the
        // request unchanged, because this method applies no defaults of its own.
        var request = new ListHistoryRequest(
            projectId,
            page,
            pageSize,
            startDateFrom,
            startDateTo,
            sort,
            order
        );
        // Validation happens before the try block, so its McpException is never caught by the
        // handler below.
        McpValidation.Ensure(validator, request);

        try
        {
            HistoryListResult result = history.List(request);
            // With pageSize 20, 20 snapshots give exactly 1 page and 21 give 2, while no snapshots
            // give 0 pages.
            var totalPages =
                result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
            return new PageResult<JsonObject>(
                result.Items,
                new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
            );
        }
        catch (global::Dalrotix.Api.Core.Projects.ProjectNotFoundException ex)
        {
            // Only ProjectNotFoundException is translated into an MCP error, and anything else the
            // service throws reaches the caller unchanged.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }
}
