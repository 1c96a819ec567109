using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// A DT or DD element is in a definition list. Mirrors axe-core's <c>dlitem</c>.
/// </summary>
internal sealed class DlItemRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "dlitem";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.structure", "wcag2a", "wcag131", "EN-301-549", "EN-9.1.3.1",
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
            .Where(n => (n.IsElementNamed("dt") || n.IsElementNamed("dd")) && RuleSupport.HasNoRoleAttribute(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n) && !InDefinitionList(n))
            .ToList();

    /// <summary>
    /// Determines whether an item has a semantic definition-list parent.
    /// </summary>
    private static bool InDefinitionList(SnapshotNode item)
    {
        // A div wrapper with no role, or a presentational role, is looked through once to reach
        // the dl.
        var group = ParentElement(item);
        if (group is { } groupNode && groupNode.IsElementNamed("div")
            && RuleSupport.ConcreteRole(groupNode) is null or "none" or "presentation")
        {
            group = ParentElement(groupNode);
        }

        // Only the dl directly above, or above one wrapper, counts; a dl further up does not.
        return group is { } listNode && listNode.IsElementNamed("dl")
            && RuleSupport.ConcreteRole(listNode) is null or "list" or "none" or "presentation";
    }

    /// <summary>
    /// Gets the nearest parent element in the source document.
    /// </summary>
    private static SnapshotNode? ParentElement(SnapshotNode node) =>
        node.Parent is { IsElement: true } parent && parent.DocumentIndex == node.DocumentIndex
            ? parent
            : null;
}
