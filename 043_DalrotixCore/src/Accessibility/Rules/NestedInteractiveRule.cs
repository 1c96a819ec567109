using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// A focusable widget nested inside an element whose role makes its children presentational. The snapshot confines
/// its descendant walk to the document walked from, so none of this descends into an <c>iframe</c>. Applies to every
/// document.
/// <see href="https://dequeuniversity.com/rules/axe/4.11/nested-interactive">axe-core: <c>nested-interactive</c></see>.
/// </summary>
internal sealed class NestedInteractiveRule : IAccessibilityRule
{
    /// <summary>
    /// A role whose source is this draft is excluded even when its canonical form makes children
    /// presentational.
    /// </summary>
    private const string WithdrawnDraft = "wai-aria-1.1-wd-20141211";

    public string Id => "nested-interactive";

    public IReadOnlyCollection<string> Tags =>
        ["cat.keyboard", "wcag2a", "wcag412", "TTv5", "TT6.a", "EN-301-549", "EN-9.4.1.2"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// An element is flagged once however many focusable widgets it contains; the inner walk stops
    /// at the first match.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && Roles.Of(n) is { } role &&
                        AriaTables.Default.TryGetRole(role, out var ariaRole) &&
                        AriaTables.Default.Canonical(ariaRole).ChildrenPresentational &&
                        ariaRole.Source != WithdrawnDraft &&
                        SnapshotVisibility.IsVisibleToScreenReaders(n))
            .Where(n => RuleSupport.DescendantsInDocument(n, cancellationToken).Any(d =>
                d.IsElement && Focus.IsFocusable(d) && Roles.IsWidgetTyped(Roles.Of(d))))
            .ToList();
}
