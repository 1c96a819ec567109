namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Reports image buttons (<c>input type="image"</c>) that lack a non-blank text alternative (axe-core
/// "input-image-alt"): accessible name via aria-label, a resolving non-blank aria-labelledby, a
/// non-blank title, or a non-blank <c>alt</c> attribute. Disabled image buttons with an explicit
/// non-graphical role, and invisible ones, are not reported.
/// </summary>
internal sealed class InputImageAltRule : IAccessibilityRule
{
    /// <summary>Reported as "input-image-alt": https://dequeuniversity.com/rules/axe/4.12/input-image-alt.</summary>
    public string Id => "input-image-alt";

    /// <summary>Carries the wcag2a mapping, SC 1.1.1 and 4.1.2, the Section 508 criteria 1194.22(a), and the EN 301 549 cross-mapping.</summary>
    public IReadOnlyCollection<string> Tags =>
        ["cat.text-alternatives", "wcag2a", "wcag111", "wcag412", "section508", "section508.22.a", "TTv5", "TT7.a", "EN-301-549", "EN-9.1.1.1", "EN-9.4.1.2", "ACT"];

    /// <summary>Display and visibility are evaluated by the visibility helper, over the image-button candidates.</summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Reports <c>input</c> elements with <c>type="image"</c> that the rule governs, are screen-reader
    /// visible, and whose name is neither a non-blank author-supplied name (aria-label, a resolving
    /// non-blank aria-labelledby, or a non-blank title) nor a non-blank <c>alt</c> attribute.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // One resolver serves the whole pass so the id index and label cache are built at most
        // once.
        var names = new TextAlternative(snapshot, cancellationToken);
        return snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed("input")
                && string.Equals(n.Attr("type"), "image", StringComparison.Ordinal)
                && Applies(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && RuleSupport.IsBlank(n.Attr("alt"))
                && !names.HasAuthorName(n))
            .ToList();
    }

    /// <summary>
    /// Whether the image button is one the rule governs: any enabled one, or a disabled one with no
    /// role or an image-like one.
    /// </summary>
    private static bool Applies(SnapshotNode input)
    {
        // A present disabled attribute counts whatever its value, even an empty one.
        if (input.Attr("disabled") is null)
        {
            return true;
        }

        // The concrete role may be absent; presentational, img and image-like roles still leave
        // the disabled button governed, while any other explicit role takes it out.
        string? role = RuleSupport.ConcreteRole(input);
        return role is null or "none" or "presentation" or "img" || ImageAltRule.ImageLikeRoles.Contains(role);
    }
}
