using Dalrotix.Core.Accessibility.Contrast;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Text contrast (enhanced). Mirrors axe-core's <c>color-contrast-enhanced</c> rule.
/// </summary>
internal sealed class ColorContrastEnhancedRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "color-contrast-enhanced";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.color", "wcag2aaa", "wcag146", "ACT",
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
        ContrastCheck.Failing(snapshot, normal: 7.0, large: 4.5, cancellationToken, 4.5, 3.0);
}
