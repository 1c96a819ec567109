/*
 * Lists an audit's hints one category at a time, and lists the categories available, both through
 * an injected hint service. Each call scopes the logger to this class, logs its arguments, builds
 * and validates a request, and then calls the service, turning missing-audit and unfinished-audit
 * exceptions into MCP errors through McpErrorCatalogue. Hint lists are paged and carry the
 * service's hasPrevious flag and previous audit id for comparisons, and every hint description
 * passes through McpText.Plain before it is returned. The category list is returned whole, without
 * paging, and supplies the category argument that the hint list requires.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Hints;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Text;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing hints — issues found by an audit, grouped into
/// categories.
/// </summary>
[McpServerToolType]
public sealed class HintsTools
{
    /// <summary>
    /// Returns hints filtered by category (required), severity, with sort and status.
    /// </summary>
    [McpServerTool(
        Name = "audit_hint_list",
        Title = "List hints",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user wants SEO/technical hints (issues) in one category of a finished audit.\r\n"
            + "Returns a paged list of hints with title, plain description, severity, coverage, URL counts/deltas, and snake_case urlFilterId for audit_url_list.\r\n"
            + "The envelope carries hasPrevious and previousAuditId: per-hint previous counts are real comparisons only when hasPrevious is true.\r\n"
            + "Resolve category first with audit_hint_category_list. Defaults to status=triggered (affecting ≥1 URL).\r\n"
            + "Do not use for insights (use audit_insight_list), starting crawls, or inventing auditId/category.\r\n"
            + "Requires auditId from project_audit_list on a finished audit and a valid category."
    )]
    [RequiresScope("audit-data:read", RateLimitCategory.Analysis)]
    public static ComparisonPageResult<HintResponse> ListHints(
        ILogger logger,
        IValidator<ListHintsRequest> validator,
        IHintService hints,
        [Description(
            "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId "
                + "(legacy data[].id is the same value; use status=finished). If you don't have one, call "
                + "project_audit_list first — never invent an audit id."
        )]
            string auditId,
        [Description(
            "The category filter (a snake_case value, e.g. on_page): required. Resolve via "
                + "audit_hint_category_list."
        )]
            string category,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description("Optional severity filter (critical, high, medium, low).")] string? severity = null,
        [Description("Sort field (severity, affected_urls, category).")] string sort = "severity",
        [Description("Sort order (asc, desc).")] string order = "desc",
        [Description("Which hints to return: triggered (default, affecting >=1 URL), all, or passed.")]
            string status = "triggered"
    )
    {
        // Severity is logged only as present or absent, while sort, order and status are logged by
        // value.
        logger = logger.ForContext<HintsTools>();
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

        // When the client omits them, sort, order and status take the signature defaults severity,
        // desc and triggered; severity alone defaults to null, meaning no severity filter.
        var request = new ListHintsRequest(auditId, category, page, pageSize, severity, sort, order, status);
        // A rejected request throws before the service is touched, with all validator messages
        // joined by "; ".
        McpValidation.Ensure(validator, request);

        try
        {
            HintListResult result = hints.List(request);
            // The page count is derived from the requested pageSize: 41 hints at pageSize 20 gives
            // 2.05, rounded up to 3, and zero hints gives 0 pages.
            var totalPages =
                result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
            // Each hint is mapped through a with-expression to a new record that differs only in
            // its plain-text description, and ToArray materializes the sequence before the result
            // is built. HasPrevious and PreviousAuditId pass through untouched, so callers can
            // tell whether per-hint previous counts compare against a real earlier audit.
            return new ComparisonPageResult<HintResponse>(
                result.Items.Select(ToPlainDescription).ToArray(),
                result.HasPrevious,
                result.PreviousAuditId,
                new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
            );
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // Only these two service exceptions are translated; both go through the same catalogue
            // conversion, and any other exception propagates unchanged.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }

    /// <summary>
    /// Returns distinct hint categories (category, label, hintCount) for a finished audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_hint_category_list",
        Title = "List hint categories",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when you need the hint categories available for a finished audit before calling audit_hint_list.\r\n"
            + "Returns data[] of category (snake_case), label, and hintCount.\r\n"
            + "Do not use for listing individual hints or inventing an auditId.\r\n"
            + "Requires auditId from project_audit_list on a finished audit."
    )]
    [RequiresScope("audit-data:read", RateLimitCategory.Analysis)]
    public static DataResult<IReadOnlyList<HintCategoryResponse>> ListHintCategories(
        ILogger logger,
        IValidator<ListHintCategoriesRequest> validator,
        IHintService hints,
        [Description(
            "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId "
                + "(legacy data[].id is the same value; use status=finished). If you don't have one, call "
                + "project_audit_list first — never invent an audit id."
        )]
            string auditId
    )
    {
        logger = logger.ForContext<HintsTools>();
        logger.Information("audit {WebsiteAuditId}", auditId);

        var request = new ListHintCategoriesRequest(auditId);
        McpValidation.Ensure(validator, request);

        try
        {
            // Category items are returned exactly as the service gives them, and unlike hint rows
            // nothing in them is converted to plain text.
            HintCategoryListResult result = hints.ListCategories(request);
            return new DataResult<IReadOnlyList<HintCategoryResponse>>(result.Items);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // The same two audit exceptions as the hint list are translated, so an unknown or
            // unfinished audit fails the same way in both tools.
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
