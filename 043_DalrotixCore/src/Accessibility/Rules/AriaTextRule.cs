/*
 * Reports each element whose single role token is text, that screen readers can perceive, and
 * under which some focusable descendant has an effective role listed in WidgetRoles.
 */
namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-text</c> - an element with the <c>text</c> role must have no focusable widget
/// descendants; see <see href="https://dequeuniversity.com/rules/axe/4.4/aria-text"/></summary>
internal sealed class AriaTextRule : IAccessibilityRule
{
    /// <summary>The roles that make a <c>text</c> element interactive.</summary>
    internal static readonly IReadOnlySet<string> WidgetRoles = new HashSet<string>(StringComparer.Ordinal)
    {
        "button", "checkbox", "combobox", "gridcell", "link", "listbox", "menuitem",
        "menuitemcheckbox", "menuitemradio", "option", "progressbar", "radio", "scrollbar",
        "searchbox", "slider", "spinbutton", "switch", "tab", "tabpanel", "textbox", "treeitem"
    };

    public string Id => "aria-text";

    public IReadOnlyCollection<string> Tags => ["cat.aria", "best-practice"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Walk prepares the id index first, since Role can reach FindById through an input's list
    /// attribute or a form or section's aria-labelledby; the descendant scan comes last in the
    /// filter, as it is the costliest test.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        AriaRuleSupport.Walk(snapshot, cancellationToken)
            .Where(n => n.IsElement
                && AriaRuleSupport.SingleRole(n) == "text"
                && SnapshotVisibility.IsVisibleToScreenReaders(n)
                && RuleSupport.DescendantsInDocument(n, cancellationToken).Any(d => d.IsElement && AriaRuleSupport.IsFocusable(d) && AriaRuleSupport.Role(d) is { } role && WidgetRoles.Contains(role)))
            .ToList();
}
