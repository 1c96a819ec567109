/*
 * Lists an audit's insights one category at a time, and lists the insight categories, through an
 * injected insight service. The list path matches the hint tools: it scopes the logger, logs the
 * arguments, builds and validates a request, queries the service, and converts missing-audit and
 * unfinished-audit exceptions into MCP errors via McpErrorCatalogue. The service returns the same
 * HintListResult and HintResponse rows as the hint service, so results reuse the hint DTOs and
 * comparison envelope, and each row's description is converted with McpText.Plain. Category
 * results use HintCategoryResponse and are returned without paging.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Insights;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Text;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing insights — informational findings an audit surfaces,
/// grouped into categories. Insight rows share the hint-result shape, so insights
/// reuse the hint response DTO.
/// </summary>
[McpServerToolType]
public sealed class InsightsTools
{
    /// <summary>
    /// Returns insights filtered by category (required), severity, with sort and status.
    /// </summary>
    [McpServerTool(
        Name = "audit_insight_list",
        Title = "List insights",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user wants insights (informational findings) in one category of a finished audit.\r\n"
            + "Returns a paged list sharing the hint shape (title, plain description, severity, counts, urlFilterId for audit_url_list).\r\n"
            + "The envelope carries hasPrevious and previousAuditId: per-row previous counts are real comparisons only when hasPrevious is true.\r\n"
            + "Resolve category first with audit_insight_category_list.\r\n"
            + "Do not use for issue-style hints (use audit_hint_list), starting crawls, or inventing auditId/category.\r\n"
            + "Requires auditId from project_audit_list on a finished audit and a valid category."
    )]
    [RequiresScope("audit-data:read", RateLimitCategory.Analysis)]
    public static ComparisonPageResult<HintResponse> ListInsights(
        ILogger logger,
        IValidator<ListInsightsRequest> validator,
        IInsightService insights,
        [Description(
            "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId "
                + "(legacy data[].id is the same value; use status=finished). If you don't have one, call "
                + "project_audit_list first — never invent an audit id."
        )]
            string auditId,
        [Description(
            "The category filter (a snake_case value): required. Resolve via audit_insight_category_list."
        )]
            string category,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description("Optional severity filter (critical, high, medium, low).")] string? severity = null,
        [Description("Sort field (severity, affected_urls, category).")] string sort = "severity",
        [Description("Sort order (asc, desc).")] string order = "desc",
        [Description("Which insights to return: triggered (default, affecting >=1 URL), all, or passed.")]
            string status = "triggered"
    )
    {
        // ForContext tags these log entries with InsightsTools, keeping them apart from hint-tool
        // entries even though the message template is the same.
        logger = logger.ForContext<InsightsTools>();
        logger.Information(
            "audit {WebsiteAuditId} category {Category} page {Page} page_size {PageSize} severity {HasSeverity} sort {Sort} order {Order} status {Status}",
            auditId,
            category,
            page,
            pageSize,
            severity is not null,
            sort,
            order,
            status
        );

        // The request carries the same arguments and defaults as the hint list; category has no
        // default and is taken from the insight category list, not the hint one.
        var request = new ListInsightsRequest(auditId, category, page, pageSize, severity, sort, order, status);
        // On failure, every validator message is joined with "; " into a single McpException, and
        // the service is not called.
        McpValidation.Ensure(validator, request);

        try
        {
            // The insight service hands back a HintListResult, the result type the hint service
            // uses, so the rows and comparison fields below line up with the hint tool.
            HintListResult result = insights.List(request);
            // For example, 7 insights at pageSize 5 gives 1.4, rounded up to 2 pages, and with no
            // insights the page count is 0 rather than 1.
            var totalPages =
                result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
            // Rows are copied with plain-text descriptions and materialized by ToArray.
            // HasPrevious and PreviousAuditId are forwarded unchanged, so a client can tell
            // whether per-row previous counts compare against a real earlier audit.
            return new ComparisonPageResult<HintResponse>(
                result.Items.Select(ToPlainDescription).ToArray(),
                result.HasPrevious,
                result.PreviousAuditId,
                new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
            );
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // Only unknown-audit and unfinished-audit failures are translated, and other service
            // exceptions surface as thrown.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }

    /// <summary>
    /// Returns distinct insight categories (category, label, hintCount) for a finished audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_insight_category_list",
        Title = "List insight categories",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when you need insight categories for a finished audit before calling audit_insight_list.\r\n"
            + "Returns data[] of category (snake_case), label, and hintCount.\r\n"
            + "Do not use for listing individual insights or inventing an auditId.\r\n"
            + "Requires auditId from project_audit_list on a finished audit."
    )]
    [RequiresScope("audit-data:read", RateLimitCategory.Analysis)]
    public static DataResult<IReadOnlyList<HintCategoryResponse>> ListInsightCategories(
        ILogger logger,
        IValidator<ListInsightCategoriesRequest> validator,
        IInsightService insights,
        [Description(
            "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId "
                + "(legacy data[].id is the same value; use status=finished). If you don't have one, call "
                + "project_audit_list first — never invent an audit id."
        )]
            string auditId
    )
    {
        logger = logger.ForContext<InsightsTools>();
        logger.Information("audit {WebsiteAuditId}", auditId);

        var request = new ListInsightCategoriesRequest(auditId);
        McpValidation.Ensure(validator, request);

        try
        {
            // Category rows are returned as the service gives them, with no plain-text conversion
            // and no pagination metadata.
            var result = insights.ListCategories(request);
            return new DataResult<IReadOnlyList<HintCategoryResponse>>(result.Items);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // These catch blocks match the list tool's, so both insight tools report an unknown or
            // unfinished audit the same way.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }

    // Replaces the description with its plain-text form.
    private static HintResponse ToPlainDescription(HintResponse hint) =>
        hint with
        {
            Description = McpText.Plain(hint.Description),
        };
}
