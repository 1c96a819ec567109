namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Reports <c>object</c> elements with <c>data</c> that lack the required text alternative
/// (axe-core "object-alt"): accessible name via aria-label, a non-blank title, or an
/// <c>aria-labelledby</c> that resolves to a non-empty element.
/// </summary>
internal sealed partial class ObjectAltRule : IAccessibilityRule
{
    /// <summary>Reported as "object-alt": https://dequeuniversity.com/rules/axe/4.12/object-alt.</summary>
    public string Id => "object-alt";

    /// <summary>Carries the wcag2a mapping, SC 1.1.1, the Section 508 criteria 1194.22(a), and the EN 301 549 cross-mapping.</summary>
    public IReadOnlyCollection<string> Tags =>
        ["cat.text-alternatives", "wcag2a", "wcag111", "section508", "section508.22.a", "EN-301-549", "EN-9.1.1.1"];

    /// <summary>Display and visibility are evaluated by the visibility helper, over the candidates.</summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Reports <c>object</c> elements with a non-blank <c>data</c> attribute that the rule governs, paint
    /// no fallback, are screen-reader visible and lack a non-blank author-supplied name - aria-label, a
    /// resolving non-blank aria-labelledby, or a non-blank title.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // One resolver serves the whole pass so the id index and label cache are built at most
        // once.
        var names = new TextAlternative(snapshot, cancellationToken);

        return snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed("object")
                && !RuleSupport.IsBlank(n.Attr("data"))
                && Applies(n)
                && !ShowsFallback(n, cancellationToken)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && !names.HasAuthorName(n))
            .ToList();
    }

    /// <summary>
    /// Whether the rule governs the object: no concrete role, a presentational or img role, or an
    /// image-like one, as for images.
    /// </summary>
    private static bool Applies(SnapshotNode element) =>
        RuleSupport.ConcreteRole(element) is not { } role || role is "none" or "presentation" || ImageAltRule.ImageLikeRoles.Contains(role);

    /// <summary>
    /// Whether the object paints a fallback - a descendant object or embed with a data attribute that
    /// was laid out. The inner one is then reported on its own.
    /// </summary>
    private static bool ShowsFallback(SnapshotNode element, CancellationToken cancellationToken) =>
        RuleSupport.DescendantsInDocument(element, cancellationToken).Any(n =>
            n.IsElement && n.Attr("data") is not null && n.Layout is not null &&
            (n.IsElementNamed("object") || n.IsElementNamed("embed")));
}
