namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Reports elements with <c>role="img"</c> that lack an author-supplied text alternative (axe-core
/// "role-img-alt"). A <c>role="img"</c> is not a replaced img, input, svg, object, or area element, so
/// the author must name it through author-supplied content: aria-label, a resolving non-blank
/// aria-labelledby, or a non-blank title. A non-blank <c>alt</c> is not a valid role="img" name, so it
/// suppresses nothing.
/// </summary>
internal sealed class RoleImgAltRule : IAccessibilityRule
{
    /// <summary>Reported as "role-img-alt": https://dequeuniversity.com/rules/axe/4.12/role-img-alt.</summary>
    public string Id => "role-img-alt";

    /// <summary>Carries the wcag2a mapping, SC 1.1.1, the Section 508 criteria 1194.22(a), and the EN 301 549 cross-mapping.</summary>
    public IReadOnlyCollection<string> Tags =>
        ["cat.text-alternatives", "wcag2a", "wcag111", "section508", "section508.22.a", "TTv5", "TT7.a", "EN-301-549", "EN-9.1.1.1", "ACT"];

    /// <summary>Display and visibility are evaluated by the visibility helper.</summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Reports elements carrying the attribute <c>role</c> with value <c>img</c>, outside any svg, that have
    /// no non-blank author-supplied name (aria-label, a resolving non-blank aria-labelledby, or a non-blank
    /// title). A non-blank <c>alt</c> is not a valid role="img" name, so it suppresses nothing. A role="img"
    /// hidden from screen readers is not reported: there is nothing to name.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // One resolver serves the whole pass so the id index and label cache are built at most
        // once.
        var names = new TextAlternative(snapshot, cancellationToken);
        return snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && string.Equals(n.Attr("role"), "img", StringComparison.Ordinal)
                && !n.IsElementNamed("img") && !n.IsElementNamed("input") && !n.IsElementNamed("svg")
                && !n.IsElementNamed("object") && !n.IsElementNamed("area")
                && !SvgImgAltRule.InSvg(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && !names.HasAuthorName(n))
            .ToList();
    }
}
