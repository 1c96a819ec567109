/*
 * Serves one read-only MCP tool that lists the hints whose affected URLs were found or lost
 * between an audit and its previous audit. The tool logs the call, builds a
 * ListLostAndFoundHintsRequest from its arguments and passes it to McpValidation.Ensure. It then
 * asks ILostAndFoundService for the page and wraps the items, the previous-audit fields and
 * computed pagination in a LostAndFoundPageResult. The logger, validator and service arrive as
 * method parameters, so the class holds no state. Only an AuditNotFoundException from the service
 * is turned into an MCP error; any other exception passes through unchanged.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.LostAndFound;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing Lost &amp; Found: what changed between an audit and the one before it.
/// </summary>
[McpServerToolType]
public sealed class LostAndFoundTools
{
    /// <summary>
    /// Returns the hints whose affected URLs changed against the previous audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_lostfound_hint_list",
        Title = "List Lost & Found hints",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user asks what got better or worse since the previous audit.\r\n"
            + "Returns a paged data[] of hints with the URLs found (new) and lost (fixed) against the previous audit, plus hasPreviousAudit and previousAuditId.\r\n"
            + "hasPreviousAudit false means there is nothing to compare; say so rather than reporting no change.\r\n"
            + "Pass a row's urlFilterId to audit_url_list for sample URLs.\r\n"
            + "Requires auditId from project_audit_list on a finished audit."
    )]
    [RequiresScope(AuthScopes.AuditDataRead, RateLimitCategory.Analysis)]
    public static LostAndFoundPageResult<LostAndFoundHintResponse> ListLostAndFoundHints(
        ILogger logger,
        IValidator<ListLostAndFoundHintsRequest> validator,
        ILostAndFoundService lostAndFound,
        [Description(ToolParameterDescriptions.AuditId)] string auditId,
        [Description("Page number, starting at 1.")] int page = 1,
        [Description("Page size between 1 and 100.")] int pageSize = 20,
        [Description("Optional change type filter (found or lost).")] string? type = null,
        [Description("Optional hint category filter.")] string? category = null,
        [Description("Optional sort field.")] string? sort = null,
        [Description("Optional sort order (asc, desc).")] string? order = null
    )
    {
        logger = logger.ForContext<LostAndFoundTools>();
        // Type and category are logged only as present or absent, not by value, and sort and order
        // are not logged at all.
        logger.Information(
            "audit {WebsiteAuditId} page {Page} page_size {PageSize} type {HasType} category {HasCategory}",
            auditId,
            page,
            pageSize,
            type is not null,
            category is not null
        );

        // All seven arguments go into the request unchanged, so the service sees exactly the page,
        // size and filters the client sent.
        var request = new ListLostAndFoundHintsRequest(auditId, page, pageSize, type, category, sort, order);
        McpValidation.Ensure(validator, request);

        try
        {
            LostAndFoundHintListResult result = lostAndFound.ListHints(request);
            // Rounds up so a partial last page counts: 45 items at pageSize 20 gives 45 / 20.0 =
            // 2.25, which becomes 3 pages; zero items give zero pages.
            var totalPages =
                result.TotalItems == 0 ? 0 : (int)Math.Ceiling(result.TotalItems / (double)pageSize);
            // Page and pageSize in the metadata echo the caller's arguments, while TotalItems,
            // HasPreviousAudit and PreviousAuditId come from the service result.
            return new LostAndFoundPageResult<LostAndFoundHintResponse>(
                result.Items,
                result.HasPreviousAudit,
                result.PreviousAuditId,
                new PaginationMetadata(page, pageSize, result.TotalItems, totalPages)
            );
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            // Only the Audits namespace's AuditNotFoundException is translated here.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }
}
