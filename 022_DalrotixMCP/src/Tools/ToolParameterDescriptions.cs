namespace Dalrotix.MCP.Tools;

/// <summary>
/// Shared <see cref="System.ComponentModel.DescriptionAttribute"/> text for
/// <c>McpServerTool</c> parameters — the schema descriptions clients (including operator AI
/// assistants) read before any call. The LLM cannot guess these values (a UUID),
/// so descriptions must say how to find them.
/// </summary>
internal static class ToolParameterDescriptions
{
    /// <summary>
    /// A model cannot guess this id, so the text names the tool that returns it and forbids making
    /// one up.
    /// </summary>
    public const string ProjectId = "The project id: a 32-character lowercase hex UUID. Obtain it from project_list.data[].projectId (legacy data[].id is the same value). If you don't have one, call project_list first or ask the user which project — never invent a project id.";

    /// <summary>
    /// Only finished audits should be picked, so the text asks for status=finished.
    /// </summary>
    public const string AuditId = "The audit id: a 32-character lowercase hex UUID. Obtain it from project_audit_list.data[].auditId (legacy data[].id is the same value; use status=finished). If you don't have one, call project_audit_list first — never invent an audit id.";
}
