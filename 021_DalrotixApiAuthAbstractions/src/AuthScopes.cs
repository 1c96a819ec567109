namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Stable MCP/REST scope vocabulary. Scopes are additive.
/// </summary>
public static class AuthScopes
{
    public const string ProjectsRead = "projects:read";
    public const string AuditsRead = "audits:read";
    public const string AuditDataRead = "audit-data:read";
    public const string SchedulesRead = "schedules:read";
    public const string ApiKeysManage = "apikeys:manage";
    public const string DocsRead = "docs:read";
    public const string WebhooksRead = "webhooks:read";
    public const string WebhooksWrite = "webhooks:write";

    /// <summary>All scopes known to the vocabulary.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        ProjectsRead,
        AuditsRead,
        AuditDataRead,
        SchedulesRead,
        ApiKeysManage,
        DocsRead,
        WebhooksRead,
        WebhooksWrite
    ];

    /// <summary>
    /// Expands wildcard scopes (e.g. <c>projects:*</c>) into the matching known scopes.
    /// Other non-blank scopes are passed through unchanged.
    /// </summary>
    public static IReadOnlySet<string> Expand(IEnumerable<string> granted)
    {
        ArgumentNullException.ThrowIfNull(granted);
        // Ordinal comparison makes matching case-sensitive, and the set removes duplicates.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var scope in granted)
        {
            // Null, empty and whitespace-only entries are skipped. An all-blank input yields an
            // empty set.
            if (string.IsNullOrWhiteSpace(scope))
                continue;

            // A trailing ":*" marks a wildcard. Only the known scopes in All can match it, so an
            // unknown family such as "foo:*" adds nothing.
            if (scope.EndsWith(":*", StringComparison.Ordinal))
            {
                // Drops only the "*" and keeps the colon, so "projects:*" becomes "projects:". It
                // matches "projects:read" but not another family that merely starts with
                // "projects".
                var prefix = scope[..^1];
                foreach (var known in All)
                    if (known.StartsWith(prefix, StringComparison.Ordinal))
                        result.Add(known);
                // The wildcard string itself is never added to the result.
                continue;
            }

            // Scopes outside the vocabulary are kept as given.
            result.Add(scope);
        }

        return result;
    }
}
