using ModelContextProtocol;

using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.History;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Reports;
using Dalrotix.Api.Core.Urls;

namespace Dalrotix.MCP.Diagnostics;

/// <summary>
/// Single catalogue of the frozen error contract: classified domain misses and malformed arguments are user-shaped with actionable messages and recovery guidance, everything else is terse with a correlation ID.
/// </summary>
public static class McpErrorCatalogue
{
    /// <summary>Frozen code for otherwise unclassified faults — the client message carries no detail.</summary>
    public const string InternalErrorCode = "internal_error";

    /// <summary>Frozen code for malformed inputs and user-caused failures, safe to show verbatim.</summary>
    public const string ValidationErrorCode = "validation_error";

    /// <summary>Frozen code used by the pipeline template for explicit <see cref="McpException"/> failures.</summary>
    public const string ToolErrorCode = "tool_error";

    /// <summary>
    /// The exact SDK prefix for a parameter the caller omitted. The SDK exposes no dedicated exception
    /// type for this, so the stable framework message prefix is the classification signal.
    /// </summary>
    private const string MissingRequiredArgumentPrefix =
        "The arguments dictionary is missing a value for the required parameter";

    /// <summary>
    /// Maps an exception to the frozen error contract.
    /// </summary>
    /// <remarks>
    /// Domain misses are classified to stable codes and supply their own actionable message. A missing
    /// required tool argument is also user-caused, so it becomes the contract's <c>validation_error</c>.
    /// Anything else is classified by type only — never by parsing the exception message, which for
    /// unmapped exceptions carries internal detail.
    /// </remarks>
    /// <param name="exception">The exception that escaped a tool handler.</param>
    /// <param name="toolName">The MCP tool name, used for the generic message and logging.</param>
    /// <param name="correlationId">The correlation identifier, used for the generic message.</param>
    /// <returns>The stable error code, the message to return to the client, and whether the message is safe to show verbatim.</returns>
    public static (string ErrorCode, string Message, bool UserShaped) Resolve(
        Exception exception,
        string toolName,
        string correlationId)
    {
        // Only the exception is checked. A null toolName or correlationId is interpolated as empty
        // text in the generic message.
        ArgumentNullException.ThrowIfNull(exception);

        // Arms are tested in order. The two AuditNotFoundException types from different namespaces
        // map to one code, and subclasses of any listed type match that arm too.
        return exception switch
        {
            ProjectNotFoundException => ("project_not_found", exception.Message, true),
            Dalrotix.Api.Core.Audits.AuditNotFoundException or Dalrotix.Api.Core.Reports.AuditNotFoundException
                => ("audit_not_found", exception.Message, true),
            AuditNotFinishedException => ("audit_not_finished", exception.Message, true),
            HintNotFoundException => ("hint_not_found", exception.Message, true),
            HistoryNotFoundException => ("history_not_found", exception.Message, true),
            ReportNotFoundException => ("report_not_found", exception.Message, true),
            UrlNotFoundException => ("url_not_found", exception.Message, true),
            var ex when IsMissingRequiredArgument(ex) => (ValidationErrorCode, exception.Message, true),
            _ => (InternalErrorCode, GenericMessage(toolName, correlationId), false),
        };
    }

    /// <summary>
    /// Declared as a tool parameter but absent from the call — the same user-caused validation failure,
    /// recognised by the SDK's stable message prefix because it raises no dedicated exception type.
    /// </summary>
    private static bool IsMissingRequiredArgument(Exception exception) =>
        exception.GetType() == typeof(ArgumentException) &&
        exception.Message.StartsWith(MissingRequiredArgumentPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The frozen generic message. It names the likely cause — unavailable audit data — and offers the
    /// safe remedy.
    /// </summary>
    public static string GenericMessage(string toolName, string correlationId)
    {
        // With tool "project_list" and ref "abc", this reads "An unexpected error occurred running
        // 'project_list'. This has been logged (ref: abc). ..."
        return
            $"An unexpected error occurred running '{toolName}'. This has been logged (ref: {correlationId}). " +
            "The audit data may be unavailable — try again or re-run the audit.";
    }

    /// <summary>
    /// Maps an exception to the transport error for surfaces whose handlers are not wrapped by the shared
    /// diagnostics filter. These surfaces return natural DTOs rather than the frozen result contract, so
    /// unclassified exceptions keep their exact original message.
    /// </summary>
    /// <param name="exception">The exception to translate into a protocol error.</param>
    /// <returns>An <see cref="McpException"/> with the original message and appropriate recovery guidance.</returns>
    /// <remarks>
    /// Classified domain misses receive their shared recovery guidance. Unclassified exceptions preserve
    /// their original message exactly.
    /// </remarks>
    public static McpException ToMcpException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        string? hint = RecoveryHint(exception);
        // With a hint the result is "<message> <hint>", joined by one space. Without a hint the
        // original message is passed through verbatim, including any internal detail.
        return new McpException(hint is null ? exception.Message : $"{exception.Message} {hint}");
    }

    private static string? RecoveryHint(Exception exception)
    {
        // This must list the same exception types as Resolve. A type added only there gets a code
        // but no recovery hint on this path.
        return exception switch
        {
            ProjectNotFoundException => "Call project_list to find valid projects, or ask the user which project they mean — do not guess project ids.",
            Dalrotix.Api.Core.Audits.AuditNotFoundException or Dalrotix.Api.Core.Reports.AuditNotFoundException
                => "Call project_audit_list for this project to get valid audit ids — do not guess audit ids.",
            AuditNotFinishedException => "Results are only available once an audit has finished; use project_audit_list with status=finished to find a ready audit.",
            HintNotFoundException => "Resolve valid hint codes via audit_hint_category_list then audit_hint_list.",
            HistoryNotFoundException => "Confirm the project via project_list; history needs a valid projectId.",
            ReportNotFoundException => "List valid report slugs via audit_report_list.",
            UrlNotFoundException => "List URLs via audit_url_list, or recheck the url/urlHash.",
            _ => null,
        };
    }
}
