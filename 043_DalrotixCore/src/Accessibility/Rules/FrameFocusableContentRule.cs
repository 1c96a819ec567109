namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// A frame with a negative tabindex contains tabbable content. Mirrors axe-core's
/// <c>frame-focusable-content</c>: the embedded document is the accessibility root of
/// its frame. Match detail: a document rendered as at most 1 by 1 is ignored.
/// </summary>
internal sealed class FrameFocusableContentRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "frame-focusable-content";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.keyboard", "wcag2a", "wcag211", "TTv5", "TT4.a", "EN-301-549", "EN-9.2.1.1",
    };

    /// <summary>
    /// Gets the computed styles required by the rule.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Gets the snapshot data requirements.
    /// </summary>
    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    /// <summary>
    /// Evaluates the accessibility snapshot.
    /// </summary>
    /// <param name="snapshot">The accessibility snapshot for the current evaluation.</param>
    /// <param name="cancellationToken">The cancellation token for the current evaluation.</param>
    /// <returns>The matching nodes.</returns>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        var result = new List<SnapshotNode>();

        foreach (var document in snapshot.Descendants(cancellationToken))
        {
            // A frame applies only with a tabindex that parses as negative, which takes it out of
            // keyboard order while its content may still be tabbable.
            if (!document.IsDocument || document.Parent is not { } frame
                || RuleSupport.ParseLeadingInt(frame.Attr("tabindex")) is not < 0
                || !SnapshotVisibility.IsVisibleToScreenReaders(frame) || IsTiny(document)
                || RuleSupport.HtmlElement(document) is not { } html
                || !RuleSupport.DescendantsInDocument(document, cancellationToken).Any(Focus.IsTabbable))
            {
                continue;
            }

            // The embedded document's html element is reported instead of the frame.
            result.Add(html);
        }

        return result;
    }

    /// <summary>
    /// Determines whether a frame's document is rendered as at most 1 by 1 pixels.
    /// </summary>
    private static bool IsTiny(SnapshotNode document)
    {
        // With no layout the size is unknown, so the document is not treated as tiny.
        if (document.Layout is not { } layout)
        {
            return false;
        }

        var bounds = layout.Bounds.ToArray();
        // Bounds are read as x, y, width, height; a document of 1 by 1 pixels or less is skipped.
        return bounds is { Length: 4 } && bounds[2] <= 1 && bounds[3] <= 1;
    }
}
