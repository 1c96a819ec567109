namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Reports <c>area</c> elements with an <c>href</c> that lack the required text alternative
/// (axe-core "area-alt"): accessible name via aria-label, a non-blank labelling element, a non-blank
/// title, or the legacy non-blank <c>alt</c> attribute.
/// </summary>
internal sealed class AreaAltRule : IAccessibilityRule
{
    /// <summary>Reported as "area-alt": https://dequeuniversity.com/rules/axe/4.12/area-alt.</summary>
    public string Id => "area-alt";

    /// <summary>Carries the wcag2a mapping, SC 2.4.4 and 4.1.2, the Section 508 criteria 1194.22(a), and the EN 301 549 cross-mapping.</summary>
    public IReadOnlyCollection<string> Tags =>
        ["cat.text-alternatives", "wcag2a", "wcag244", "wcag412", "section508", "section508.22.a", "TTv5", "TT6.a", "EN-301-549", "EN-9.2.4.4", "EN-9.4.1.2", "ACT"];

    /// <summary>
    /// Reports operable <c>area</c> elements - those with an <c>href</c> - whose name is neither a
    /// non-blank <c>alt</c> attribute nor an author-supplied name (aria-label, a resolving non-blank
    /// aria-labelledby, or a non-blank title).
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // One resolver serves the whole pass so the id index and label cache are built at most
        // once.
        var names = new TextAlternative(snapshot, cancellationToken);
        return snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed("area")
                && n.Attr("href") is not null
                && RuleSupport.IsBlank(n.Attr("alt"))
                && !names.HasAuthorName(n))
            .ToList();
    }
}
