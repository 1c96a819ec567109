using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// A definition list contains only permitted children. Mirrors axe-core's <c>definition-list</c>.
/// </summary>
internal sealed class DefinitionListRule : IAccessibilityRule
{
    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "definition-list";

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
            .Where(n => n.IsElementNamed("dl") && RuleSupport.HasNoRoleAttribute(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && (!AllChildrenAllowed(n, allowGroups: true) || !IsOrdered(n)))
            .ToList();

    /// <summary>
    /// Determines whether all element children belong to the definition-list content model.
    /// </summary>
    private static bool AllChildrenAllowed(SnapshotNode parent, bool allowGroups) =>
        parent.Children
            .Where(c => c.DocumentIndex == parent.DocumentIndex)
            .All(c => IsAllowed(c, allowGroups));

    /// <summary>
    /// Determines whether a child belongs to a definition-list content model.
    /// </summary>
    private static bool IsAllowed(SnapshotNode child, bool allowGroups)
    {
        // Text directly in the list is allowed only when blank.
        if (child.IsText)
        {
            return RuleSupport.IsBlank(child.NodeValue);
        }

        // Comments and children hidden from screen readers do not break the content model.
        if (!child.IsElement || !SnapshotVisibility.IsVisibleToScreenReaders(child))
        {
            return true;
        }

        // An explicit role decides on its own, overriding the tag name.
        if (RuleSupport.ConcreteRole(child) is { } role)
        {
            return role is "term" or "definition" or "listitem";
        }

        // A div group is allowed only one level down, and its own children may not be further
        // divs.
        return child.IsElementNamed("dt") || child.IsElementNamed("dd")
            || (allowGroups && child.IsElementNamed("div") && AllChildrenAllowed(child, allowGroups: false));
    }

    /// <summary>
    /// Determines whether multiple groups of term/definition elements have a valid order.
    /// </summary>
    private static bool IsOrdered(SnapshotNode list)
    {
        // hasWrapper records whether any dt or dd appears at all; a list with neither counts as
        // ordered.
        var hasWrapper = false;
        var expectsDd = false;
        foreach (var child in list.Children)
        {
            // Children belonging to an embedded document are not part of this list.
            if (child.DocumentIndex != list.DocumentIndex)
            {
                continue;
            }

            if (child.IsElementNamed("dt"))
            {
                hasWrapper = true;
                expectsDd = true;
            }
            else if (child.IsElementNamed("dd"))
            {
                hasWrapper = true;

                // One dd that follows some earlier dt is enough to pass; a list of only dd
                // elements, or dd before any dt, does not.
                if (expectsDd)
                {
                    return true;
                }
            }
        }

        return !hasWrapper;
    }
}
