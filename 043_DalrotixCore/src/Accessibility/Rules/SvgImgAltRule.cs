namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Reports <c>svg</c> elements with role <c>img</c>, <c>graphics-document</c> or <c>graphics-symbol</c>,
/// and elements with role <c>img</c> or <c>graphics-symbol</c> inside an svg, that have no author-supplied
/// name and no <c>title</c> child (axe-core "svg-img-alt").
/// </summary>
internal sealed class SvgImgAltRule : IAccessibilityRule
{
    /// <summary>Reported as "svg-img-alt": https://dequeuniversity.com/rules/axe/4.12/svg-img-alt.</summary>
    public string Id => "svg-img-alt";

    /// <summary>Carries the wcag2a mapping, SC 1.1.1, the Section 508 criteria 1194.22(a), and the EN 301 549 cross-mapping.</summary>
    public IReadOnlyCollection<string> Tags =>
        ["cat.text-alternatives", "wcag2a", "wcag111", "section508", "section508.22.a", "TTv5", "TT7.a", "EN-301-549", "EN-9.1.1.1", "ACT"];

    /// <summary>Display and visibility are evaluated by the visibility helper, over the svg candidates.</summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Reports an <c>svg</c> with role <c>img</c>, <c>graphics-document</c> or <c>graphics-symbol</c>, or an
    /// element inside an svg with role <c>img</c> or <c>graphics-symbol</c>, that is screen-reader visible and
    /// has no non-blank author-supplied name (aria-label, a resolving non-blank aria-labelledby, or a non-blank
    /// title) and no <c>title</c> child element with text.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        var names = new TextAlternative(snapshot, cancellationToken);
        // The role attribute is read raw, so only an exact single-token value matches.
        return snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && n.Attr("role") is { } role
                && (n.IsElementNamed("svg")
                    ? role is "img" or "graphics-document" or "graphics-symbol"
                    : role is "img" or "graphics-symbol" && InSvg(n))
                && SnapshotVisibility.IsVisibleToScreenReaders(n) && !names.HasAuthorName(n) && !HasTitle(n))
            .ToList();
    }

    /// <summary>Whether the node has an svg ancestor in the same document.</summary>
    internal static bool InSvg(SnapshotNode node)
    {
        // The walk stops at the document boundary, so an svg in a host document does not count for
        // an element inside a frame.
        for (var ancestor = node.Parent; ancestor is { } a && a.DocumentIndex == node.DocumentIndex; ancestor = a.Parent)
        {
            if (a.IsElementNamed("svg"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the element's first direct <c>title</c> child element contains non-blank text.</summary>
    private static bool HasTitle(SnapshotNode element)
    {
        // Only the first title child in the same document is examined; a blank first title is
        // final even when a later one has text.
        foreach (var child in element.Children)
        {
            if (child.DocumentIndex == element.DocumentIndex && child.IsElementNamed("title"))
            {
                return !RuleSupport.IsBlank(child.Text());
            }
        }

        return false;
    }
}
