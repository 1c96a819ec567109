/*
 * Reports each element, visible to screen readers, that carries an aria-* attribute whose
 * lower-cased name is not in the known vocabulary; aria-colindextext and aria-rowindextext count
 * as unknown.
 */
namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-valid-attr</c> - ARIA attribute names must be valid; see
/// <see href="https://dequeuniversity.com/rules/axe/4.4/aria-valid-attr?application=axeAPI"/>
/// </summary>
internal sealed class AriaValidAttrRule : IAccessibilityRule
{
    public string Id => "aria-valid-attr";

    public IReadOnlyCollection<string> Tags => ["cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Plain Descendants is enough here, without Walk's id index, because checking attribute names
    /// resolves no references.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement
                && AriaRuleSupport.AriaAttributeNames(n).Any(a => !AriaRuleSupport.IsKnownAttribute(a))
                && SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();
}
