using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Every frame has an accessible name. Mirrors axe-core's <c>frame-title</c>.
/// </summary>
internal sealed class FrameTitleRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "frame-title";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.text-alternatives", "wcag2a", "wcag412", "section508", "section508.22.i", "TTv5", "TT12.d",
        "EN-301-549", "EN-9.4.1.2",
    };

    /// <summary>
    /// Gets the computed styles required by the rule.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Evaluates the accessibility snapshot.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => (n.IsElementNamed("iframe") || n.IsElementNamed("frame")) && SnapshotVisibility.IsVisibleToScreenReaders(n) && Applies(n) && !HasName(n, cancellationToken))
            .ToList();

    /// <summary>
    /// A presentational tabbable or ARIA-tagged frame still requires a name.
    /// </summary>
    private static bool Applies(SnapshotNode frame)
    {
        var tabIndex = frame.Attr("tabindex");
        // A frame removed from keyboard order with a negative tabindex needs no name here.
        if (RuleSupport.ParseLeadingInt(tabIndex) is < 0)
        {
            return false;
        }

        var role = frame.Attr("role");
        // Any frame without a presentational role needs a name; a missing role counts too.
        if (role != "none" && role != "presentation")
        {
            return true;
        }

        // A presentational role is overridden by a tabindex, a title or any global ARIA attribute,
        // so the frame still needs a name.
        return tabIndex != null
            || frame.Attr("title") != null
            || Dalrotix.Core.Accessibility.Aria.AriaTables.Default.GlobalAttributes.Any(a => frame.Attr(a) != null);
    }

    /// <summary>
    /// Determines whether a nonempty title, nonblank label reference or nonempty text alternative exists.
    /// </summary>
    private static bool HasName(SnapshotNode frame, CancellationToken cancellationToken) =>
        !RuleSupport.IsBlank(frame.Attr("title"))
        || !RuleSupport.IsBlank(frame.Attr("aria-label"))
        || RuleSupport.LabelledByHasText(frame, cancellationToken);
}
