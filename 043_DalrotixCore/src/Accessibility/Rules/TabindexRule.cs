using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Rules;

/// Mirrors axe-core's tabindex best-practice rule: a positive tabindex takes an
/// element out of the natural tab order, overriding layout order. 0 and -1 are fine.
internal sealed class TabindexRule : IAccessibilityRule
{
    public string Id => "tabindex";

    public IReadOnlyCollection<string> Tags => new[] {"cat.keyboard", "best-practice"};

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// A tabindex such as "3abc" is read by its leading integer, so it still counts as 3.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n =>
                n.IsElement &&
                RuleSupport.ParseLeadingInt(n.Attr("tabindex")) is { } tabindex &&
                tabindex > 0 &&
                SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();
}
