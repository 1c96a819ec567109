using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Rules;

/// Mirrors axe-core's scope-attr-valid best-practice rule: scope on a th takes
/// one of four keywords; on a td it is not valid in an HTML5 document. Any other
/// value falls back to the browser's default scope and means nothing.
internal sealed class ScopeAttrValidRule : IAccessibilityRule
{
    private static readonly HashSet<string> Keywords =
        new(StringComparer.OrdinalIgnoreCase) {"row", "col", "rowgroup", "colgroup"};

    public string Id => "scope-attr-valid";

    public IReadOnlyCollection<string> Tags => new[] {"cat.tables", "best-practice"};

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n =>
                (n.IsElementNamed("th") || n.IsElementNamed("td")) &&
                n.Attr("scope") is { } scope &&
                (n.IsElementNamed("td") && RuleSupport.IsHtml5Doctype(n) || !Keywords.Contains(scope)) &&
                SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();
}
