/*
 * Flags each <blink> element that SnapshotVisibility.IsVisibleOnScreen treats as displayed, by
 * passing the tag name to MovingContent.Find, which builds the full list of matches over the whole
 * snapshot before returning it.
 */
namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Each <c>&lt;blink&gt;</c> element on the page.
/// <see href="https://dequeuniversity.com/rules/axe/4.11/blink">axe-core: <c>blink</c></see>.
/// </summary>
internal sealed class BlinkRule : IAccessibilityRule
{
    public string Id => "blink";

    public IReadOnlyCollection<string> Tags =>
        ["cat.time-and-media", "wcag2a", "wcag222", "section508", "section508.22.j", "TTv5", "TT2.b", "EN-301-549", "EN-9.2.2.2"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.OnScreenStyles;

    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    /// <summary>
    /// Matching is by element name alone, so a blink element's attributes and content play no part
    /// in whether it is flagged.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        MovingContent.Find(snapshot, "blink", cancellationToken);
}
