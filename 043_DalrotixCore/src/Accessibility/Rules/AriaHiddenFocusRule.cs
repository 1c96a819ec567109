namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-hidden-focus</c> — an element with <c>aria-hidden="true"</c> must not be, or contain, an
/// element reachable with the keyboard: a hidden focus target is never announced by a screen reader.
///
/// <para>
/// The <c>aria-hidden</c> value must match <c>true</c> exactly. Only the outermost hidden element is
/// reported; its subtree is searched within the same document. A tabbable element with
/// <c>pointer-events: none</c> and a zero width or height does not count.
/// </para>
/// </summary>
internal sealed class AriaHiddenFocusRule : IAccessibilityRule
{
    public string Id => "aria-hidden-focus";

    public IReadOnlyCollection<string> Tags =>
        ["cat.name-role-value", "wcag2a", "wcag412", "TTv5", "TT6.a", "EN-301-549", "EN-9.4.1.2"];

    /// <summary>
    /// <see cref="SnapshotVisibility.Styles"/> plus <c>pointer-events</c>, read when discounting
    /// unclickable, empty tabbables.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles
        => [.. SnapshotVisibility.Styles, "pointer-events"];

    /// <summary>
    /// Reports only the outermost hidden element, so a hidden subtree yields one node rather than
    /// one per nested aria-hidden element.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot,
        CancellationToken cancellationToken)
        => (from n in snapshot.Descendants(cancellationToken)
               .Where(n => n.IsElement && IsHidden(n) && !HasHiddenAncestor(n))
            where ReachesTab(n) || RuleSupport.DescendantsInDocument(n, cancellationToken).Any(ReachesTab)
            select n).ToList();

    /// <summary>
    /// Exact, case-sensitive match of <c>aria-hidden</c> against <c>true</c>.
    /// </summary>
    private static bool IsHidden(SnapshotNode element)
        => string.Equals(element.Attr("aria-hidden"), "true", StringComparison.Ordinal);

    private static bool HasHiddenAncestor(SnapshotNode element)
    {
        var parent = element.Parent;
        // The walk goes past document boundaries, unlike the descendant search, so a hidden frame
        // owner suppresses its inner elements.
        while (parent is { } node)
        {
            if (node.IsElement && IsHidden(node)) return true;
            parent = node.Parent;
        }
        return false;
    }

    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    /// <summary>
    /// Whether <paramref name="node"/> is a tabbable element that is not unclickable and empty.
    /// </summary>
    private static bool ReachesTab(SnapshotNode node)
        => node.IsElement && Focus.IsTabbable(node) && !IsUnclickableAndEmpty(node);

    /// <summary>
    /// Whether the node has a layout with <c>pointer-events: none</c> and a zero width or height.
    /// </summary>
    private static bool IsUnclickableAndEmpty(SnapshotNode node)
    {
        if (node.Layout is not { } layout) return false;
        if (layout.Style("pointer-events") != "none") return false;
        var quad = layout.Bounds.ToArray();
        // Bounds without exactly four values are treated as clickable, so the tabbable still
        // counts.
        if (quad is not { Length: 4 }) return false;

        // Bounds are x, y, width, height.
        return (int)quad[2] == 0 || (int)quad[3] == 0;
    }
}
