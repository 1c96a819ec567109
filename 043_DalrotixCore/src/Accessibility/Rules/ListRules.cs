using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// list: Ensures that lists are structured correctly. Every child of a ul or ol
/// that is not whitespace and is visible to assistive technology must be a list
/// item.
/// </summary>
internal sealed class ListRule : IAccessibilityRule
{
    public string Id => "list";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.structure", "wcag2a", "wcag131", "EN-301-549", "EN-9.1.3.1",
    ];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken)
            .Where(n => (n.IsElementNamed("ul") || n.IsElementNamed("ol"))
                && RuleSupport.HasNoRoleAttribute(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && n.Children.Any(c => c.DocumentIndex == n.DocumentIndex && !IsAllowedChild(c)))
            .ToList();

    private static bool IsAllowedChild(SnapshotNode child)
    {
        if (child.IsText)
            // Blank text is allowed
            return RuleSupport.IsBlank(child.NodeValue);
        // Comments and hidden elements are ignored, so a hidden div in a ul does not fail.
        if (!child.IsElement || !SnapshotVisibility.IsVisibleToScreenReaders(child))
            // Not an element, or not visible to assistive technology
            return true;
        string? role = RuleSupport.ConcreteRole(child);
        // A concrete role decides over the tag name: an li with another role fails, and a div with
        // role listitem passes.
        return role is null ? child.IsElementNamed("li") : role == "listitem";
    }
}

/// <summary>listitem: li elements must be in an ul, ol or menu.</summary>
internal sealed class ListItemRule : IAccessibilityRule
{
    public string Id => "listitem";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.structure", "wcag2a", "wcag131", "EN-301-549", "EN-9.1.3.1",
    ];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed("li") && RuleSupport.HasNoRoleAttribute(n)
                && SnapshotVisibility.IsVisibleToScreenReaders(n) && !InList(n))
            .ToList();

    /// <summary>
    /// The parent element in the same document decides: with a concrete role it
    /// must be list, none or presentation; without one it must be a ul, ol or
    /// menu.
    /// </summary>
    private static bool InList(SnapshotNode item)
    {
        // An li at a document root, or whose parent is in another document, counts as not in a
        // list.
        if (item.Parent is not { IsElement: true } parent || parent.DocumentIndex != item.DocumentIndex)
            return false;
        string? role = RuleSupport.ConcreteRole(parent);
        // A parent with role none or presentation is accepted, so an li is not reported when its
        // list's semantics are removed.
        return role is not null ? role is "list" or "none" or "presentation"
            : parent.IsElementNamed("ul") || parent.IsElementNamed("ol") || parent.IsElementNamed("menu");
    }
}
