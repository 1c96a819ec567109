namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Documents have titles. Mirrors axe-core's <c>document-title</c> rule. A page with no
/// <c>title</c> element, or an empty one, fails. The search is confined to the root document,
/// never the head of an embedded document.
/// </summary>
internal sealed class DocumentTitleRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "document-title";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.text-alternatives", "wcag2a", "wcag242", "TTv5", "TT12.a", "EN-301-549", "EN-9.2.4.2", "ACT",
    };

    /// <summary>
    /// Determines whether the title is present.
    /// </summary>
    /// <param name="snapshot">The accessibility snapshot for the current evaluation.</param>
    /// <param name="cancellationToken">The cancellation token for the current evaluation.</param>
    /// <returns>The matching nodes.</returns>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Without an html element there is no node to report against, so nothing is returned.
        if (RuleSupport.HtmlElement(snapshot.Root) is not { } html)
        {
            yield break;
        }

        // Only the first title in the root document is checked; a later non-empty title does not
        // rescue an empty first one.
        var title = RuleSupport.DescendantsInDocument(snapshot.Root, cancellationToken)
            .Where(n => n.IsElementNamed("title") && !InSvg(n))
            .Take(1)
            .ToList();

        if (title.Count == 0 || RuleSupport.IsBlank(title[0].Text()))
        {
            yield return html;
        }
    }

    /// <summary>
    /// Determines whether an element is inside an SVG.
    /// </summary>
    private static bool InSvg(SnapshotNode node)
    {
        // The walk stops at the document boundary, so an svg in an enclosing document does not
        // count.
        for (var parent = node.Parent; parent != null; parent = parent.Value.Parent)
        {
            if (parent.Value.DocumentIndex != node.DocumentIndex)
            {
                return false;
            }

            if (parent.Value.IsElementNamed("svg"))
            {
                return true;
            }
        }

        return false;
    }
}
