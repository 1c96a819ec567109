using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// meta-viewport: Disallow the viewport (page zoom) from being set at a level
/// that would prevent the user enlarging text.
/// </summary>
internal sealed class MetaViewportRule : IAccessibilityRule
{
    public string Id => "meta-viewport";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.sensory-and-visual-cues", "wcag2aa", "wcag144", "EN-301-549", "EN-9.1.4.4", "ACT",
    ];

    /// <summary>
    /// No ComputedStyles are given, as the check reads only the viewport content. Every viewport
    /// that blocks zoom is reported, not only the first.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => MetaViewport.Elements(snapshot, cancellationToken)
            .Where(m => m.Viewport.BlocksZoom)
            .Select(m => m.Element);
}
