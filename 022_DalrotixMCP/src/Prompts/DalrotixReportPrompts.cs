/*
 * Defines one MCP prompt that returns step-by-step instructions for writing an audit report. The
 * text names the tools to call in order and the reference resources to read, and it picks one
 * resource by audience.
 */
using System;
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Prompts;

/// <summary>
/// Report-shaped MCP prompts: each walks the assistant through the id chain the server
/// instructions set out (project_list, project_audit_list, then the audit_* tools) and points it at
/// the reference resources the report renders to.
/// </summary>
[McpServerPromptType]
public sealed class DalrotixReportPrompts
{
    [McpServerPrompt(Name = "audit_report", Title = "Audit report")]
    [Description("Builds a report of a project's latest finished audit for one audience "
        + "(executive, marketing, sales, developer, content or compliance).")]
    public static string AuditReport(
        [Description("The project's name or URL, as the user gave it.")] string project,
        [Description("Who reads the report: executive, marketing, sales, developer, content or compliance.")] string audience = "executive")
    {
        // A null, empty or blank project throws before any text is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(project);

        // The audience is trimmed and lower-cased only for this match. Null, unknown values and
        // the executive, marketing and sales audiences all get the severity reference. The prompt
        // text keeps the audience as given, so " Developer " selects dev-handoff but is printed
        // unchanged.
        string reference = audience?.Trim().ToLowerInvariant() switch
        {
            "developer" => "dalrotix://reference/dev-handoff",
            "content" => "dalrotix://reference/content-editorial-actions",
            "compliance" => "dalrotix://reference/compliance-reporting",
            _ => "dalrotix://reference/severity-and-business-risk",
        };

        // The output-format spec is named in every prompt; only the second resource varies.
        return $"Build a {audience} report for the Dalrotix project \"{project}\".\n"
            + "1. Call project_list and take the projectId of that project; if none or several match, ask the user.\n"
            + "2. Call project_audit_list with it and take the auditId of the latest finished audit.\n"
            + "3. Call audit_hint_category_list, audit_hint_list and audit_insight_list for that audit; call audit_report_list and audit_report_get for the reports it offers.\n"
            + "4. Call audit_lostfound_hint_list and project_history_list to say what changed since the audit before.\n"
            + $"Read dalrotix://reference/output-format-spec and {reference} before writing, and render the report in that shape for this audience.";
    }
}
