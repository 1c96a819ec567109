/*
 * Flags each <marquee> element that the on-screen visibility check treats as displayed, using the
 * same MovingContent.Find lookup and the same style and bounds requests as the blink rule; only
 * the id, tags and element name differ.
 */
namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Each <c>&lt;marquee&gt;</c> element on the page.
/// <see href="https://dequeuniversity.com/rules/axe/4.11/marquee">axe-core: <c>marquee</c></see>.
/// </summary>
internal sealed class MarqueeRule : IAccessibilityRule
{
    public string Id => "marquee";

    public IReadOnlyCollection<string> Tags =>
        ["cat.parsing", "wcag2a", "wcag222", "TTv5", "TT2.b", "EN-301-549", "EN-9.2.2.2"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.OnScreenStyles;

    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        MovingContent.Find(snapshot, "marquee", cancellationToken);
}
