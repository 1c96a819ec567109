using Dalrotix.Core.Accessibility.Contrast;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Text contrast. Mirrors axe-core's <c>color-contrast</c> rule.
/// </summary>
internal sealed class ColorContrastRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "color-contrast";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.color", "wcag2aa", "wcag143", "TTv5", "TT13.c", "EN-301-549", "EN-9.1.4.3", "ACT",
    };

    /// <summary>
    /// Gets the computed styles required by the rule.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles => ContrastCheck.Styles;

    /// <summary>
    /// Gets the snapshot data requirements.
    /// </summary>
    public SnapshotNeeds Needs => SnapshotNeeds.Colours | SnapshotNeeds.Bounds;

    /// <summary>
    /// Evaluates the accessibility snapshot.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        ContrastCheck.Failing(snapshot, normal: 4.5, large: 3.0, cancellationToken, 0.0, 0.0);
}
