/*
 * Serves two read-only MCP tools for a finished audit's reports: one lists the available reports,
 * the other fetches one report by its slug. Each method logs the call, builds its request record
 * and passes it to McpValidation.Ensure before calling IReportService, then wraps the service
 * result in a DataResult. Listing is synchronous. Fetching is awaited and honours the MCP call's
 * cancellation token. Service exceptions of the caught types are turned into MCP errors through
 * McpErrorCatalogue, and anything else propagates. All dependencies are method parameters, so the
 * class holds no state.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;
using Dalrotix.Api.Abstractions.V1.Reports.Responses;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Reports;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing the reports of a finished audit.
/// </summary>
[McpServerToolType]
public sealed class ReportsTools
{
    /// <summary>
    /// Returns the reports available for a finished audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_report_list",
        Title = "List reports",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this to find which reports a finished audit offers and their slugs.\r\n"
            + "Returns data[] of report summaries; pass a slug to audit_report_get.\r\n"
            + "Do not guess slugs.\r\n"
            + "Requires auditId from project_audit_list on a finished audit."
    )]
    [RequiresScope(AuthScopes.AuditDataRead)]
    public static DataResult<IReadOnlyList<ReportSummaryResponse>> ListReports(
        ILogger logger,
        IValidator<ListReportsRequest> validator,
        IReportService reports,
        [Description(ToolParameterDescriptions.AuditId)] string auditId
    )
    {
        logger = logger.ForContext<ReportsTools>();
        logger.Information("audit {WebsiteAuditId}", auditId);

        var request = new ListReportsRequest(auditId);
        McpValidation.Ensure(validator, request);

        try
        {
            // The service's list is returned as is inside DataResult, with no paging, so every
            // report summary comes back in one response.
            return new DataResult<IReadOnlyList<ReportSummaryResponse>>(reports.List(request));
        }
        catch (global::Dalrotix.Api.Core.Reports.AuditNotFoundException ex)
        {
            // This is the Reports namespace's AuditNotFoundException, a different type from the
            // Audits one caught in LostAndFoundTools.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            // AuditNotFinishedException comes from the Audits namespace, so an audit that exists
            // but is still running gets its own mapped error rather than a not-found one.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }

    /// <summary>
    /// Returns one report of a finished audit, computed on first access and cached after.
    /// </summary>
    [McpServerTool(
        Name = "audit_report_get",
        Title = "Get report",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user wants a report or dashboard for a finished audit.\r\n"
            + "Returns the report's sections, scores and hints; hints[].urlFilterId feeds audit_url_list.\r\n"
            + "Use every populated section when building a report.\r\n"
            + "Requires auditId from project_audit_list and slug from audit_report_list."
    )]
    [RequiresScope(AuthScopes.AuditDataRead, RateLimitCategory.DataHeavy)]
    public static async Task<DataResult<ReportResponse>> GetReport(
        ILogger logger,
        IValidator<GetReportRequest> validator,
        IReportService reports,
        [Description(ToolParameterDescriptions.AuditId)] string auditId,
        [Description("The report slug from audit_report_list.data[].slug.")] string slug,
        CancellationToken cancellationToken
    )
    {
        logger = logger.ForContext<ReportsTools>();
        // Both the audit id and the slug are logged by value, so a failed lookup can be traced
        // back to the exact arguments.
        logger.Information("audit {WebsiteAuditId} slug {Slug}", auditId, slug);

        var request = new GetReportRequest(auditId, slug);
        McpValidation.Ensure(validator, request);

        try
        {
            // The cancellation token flows into the service, so a cancelled MCP call can stop a
            // long report computation; OperationCanceledException is not caught here.
            var report = await reports.GetReportAsync(request, cancellationToken).ConfigureAwait(false);
            return new DataResult<ReportResponse>(report);
        }
        catch (global::Dalrotix.Api.Core.Reports.AuditNotFoundException ex)
        {
            // Three exception types are mapped in this method: audit not found, report slug not
            // found, and audit not finished.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Reports.ReportNotFoundException ex)
        {
            // Raised when the slug does not name a report of this audit, which is why the tool
            // description says to take slugs from audit_report_list.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFinishedException ex)
        {
            // As in ListReports, an audit still in progress gets its own mapped error rather than
            // a not-found one.
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }
}
