/*
 * Exposes two tool entry points over an audit service: one lists a project's audits a page at a
 * time, and the other returns a sample of URLs for one hint or insight filter in an audit. Each
 * method follows the same sequence: it scopes the injected logger to this class, logs the
 * arguments, builds a request record, validates it with McpValidation.Ensure, and then calls the
 * service inside a try block. Known not-found and not-finished exceptions from the service become
 * MCP errors through McpErrorCatalogue, and any other exception passes through unchanged. Both
 * methods are static and keep no state between calls.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Audits;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing audits (crawls) and per-URL audit data.
/// </summary>
[McpServerToolType]
public sealed class AuditsTools
{
    /// <summary>
    /// Returns a project's audits (crawls), newest first, with optional status filtering.
    /// </summary>
    [McpServerTool(
        Name = "project_audit_list",
        Title = "List audits",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user needs audits for a known project, or an auditId for finished-crawl tools.\r\n"
            + "Returns a paged data[] of audits (auditId preferred, id legacy alias, projectId, status, urlsFound, urlsAudited, completedAt, durationSeconds) plus pagination, newest first.\r\n"
            + "Filter status=finished to find audits ready for hints, reports, and URLs. Pass auditId to audit_* tools.\r\n"
            + "Do not use for starting, pausing, stopping, or deleting audits, or inventing an auditId.\r\n"
            + "Requires projectId from project_list.data[].projectId."
    )]
    [RequiresScope("audits:read")]
    public static PageResult<AuditListItemResponse> ListAudits(
        ILogger logger,
        IValidator<ListAuditsRequest> validator,
        IAuditService audits,
        [Description(
            "The project id: a 32-character lowercase hex UUID. Obtain it from project_list.data[].projectId "
                + "(legacy data[].id is the same value). If you don't have one, call project_list first or ask the "
                + "user which project — never invent a project id."
        )]
            string projectId,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description("Optional audit-status filter (e.g. finished, running, queued).")]
            string? status = null
    )
    {
        // ForContext returns a new logger tagged with this class as its source, so reassigning the
        // parameter scopes every later log line in this call without touching the caller's logger.
        logger = logger.ForContext<AuditsTools>();
        // Only whether a status filter was given is logged, not its value.
        logger.Information(
            "project_id {ProjectId} page {Page} page_size {PageSize} status {HasStatus}",
            projectId,
            page,
            pageSize,
            status is not null
        );

        var request = new ListAuditsRequest(projectId, page, pageSize, status);
        // Validation runs before the try block and before the service call, so a malformed request
        // fails with an McpException carrying every validator message joined by "; " and never
        // reaches the service.
        McpValidation.Ensure(validator, request);

        try
        {
            AuditListResult result = audits.List(request);
            // Pages are counted from the requested pageSize, not from anything the service
            // returns: 45 audits at pageSize 20 gives 45 / 20.0 = 2.25, rounded up to 3, and an
            // empty result gives 0 pages instead of 1.
            var totalPages =
                result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
            // The caller's page is echoed as given, with no check against totalPages, and the
            // service's items are returned as they are.
            return new PageResult<AuditListItemResponse>(
                result.Items,
                new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
            );
        }
        catch (global::Dalrotix.Api.Core.Projects.ProjectNotFoundException ex)
        {
            // Only a missing project is translated here, and it is rethrown as whatever MCP
            // exception the catalogue builds from it.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }

    /// <summary>
    /// Returns the URLs affected by a specific hint or insight from a finished audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_url_list",
        Title = "List audit URLs",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user wants sample URLs affected by a specific hint or insight in a finished audit.\r\n"
            + "Returns up to 50 sample rows of { Url } only (not paginated, not the full list).\r\n"
            + "Take urlFilterId from audit_hint_list, audit_insight_list, audit_lostfound_hint_list, or audit_report_get hints[].urlFilterId.\r\n"
            + "Do not use for the complete URL export, starting crawls, or guessing auditId/urlFilterId.\r\n"
            + "Requires auditId from project_audit_list on a finished audit, and urlFilterId as above."
    )]
    [RequiresScope("audits:read")]
    public static DataResult<IReadOnlyList<HintUrlResponse>> ListAuditUrls(
        ILogger logger,
        IValidator<SampleAuditUrlsRequest> validator,
        IAuditService audits,
        [Description(
            "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId "
                + "(legacy data[].id is the same value; use status=finished). If you don't have one, call "
                + "project_audit_list first — never invent an audit id."
        )]
            string auditId,
        [Description(
            "The hint or insight's stable identifier (snake_case, e.g. meta_description_missing)."
        )]
            string urlFilterId
    )
    {
        logger = logger.ForContext<AuditsTools>();
        // Both identifiers are logged by value, unlike the presence-only filter flag in the audit
        // list.
        logger.Information(
            "audit {WebsiteAuditId} url_filter_id {UrlFilterId}",
            auditId,
            urlFilterId
        );

        var request = new SampleAuditUrlsRequest(auditId, urlFilterId);
        McpValidation.Ensure(validator, request);

        try
        {
            // The sampled list is returned as-is, without pagination.
            var result = audits.SampleUrls(request);
            return new DataResult<IReadOnlyList<HintUrlResponse>>(result.Items);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // Three service failures are translated: an unknown audit, an unknown hint filter, and
            // an audit that has not finished. Each goes through the same catalogue conversion, and
            // any other exception propagates as thrown.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Hints.HintNotFoundException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }
}
