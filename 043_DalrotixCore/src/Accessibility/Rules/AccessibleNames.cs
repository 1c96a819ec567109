using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Shared helpers for the accessible-name rules.
/// </summary>
internal static class AccessibleNames
{
    /// <summary>
    /// Whether <paramref name="element"/> has a non-blank accessible name in its accessibility tree data.
    /// </summary>
    public static bool HasName(SnapshotNode element)
        => !RuleSupport.IsBlank(element.Ax?.Name);

    /// <summary>
    /// The first of <paramref name="nodes"/> that satisfies <paramref name="match"/>, or <c>null</c>.
    /// </summary>
    public static SnapshotNode? First(IEnumerable<SnapshotNode> nodes, Func<SnapshotNode, bool> match)
    {
        foreach (var node in nodes)
        { if (match(node)) return node; }
        return null;
    }

    /// <summary>
    /// The canonical name of the role the explicit <c>role</c> attribute resolves to. <c>null</c> when
    /// the attribute is blank or names no role.
    /// </summary>
    public static string? ExplicitRole(SnapshotNode element)
    {
        var attr = element.Attr("role");

        // Blank covers null as well, which is why the null-forgiving operator below holds.
        if (RuleSupport.IsBlank(attr)) return null;

        var role = AriaTables.Default.ResolveRoleAttribute(attr!.ToLowerInvariant());

        // Returns the canonical name, so callers compare against canonical role names only.
        return role is null ? null : AriaTables.Default.Canonical(role).Name;
    }
}
