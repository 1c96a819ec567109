/*
 * Checks each element from the ARIA walk for aria-* attributes its role rejects, with Disallowed
 * doing the per-element work against AriaTables.Default plus two local adjustment tables. Evaluate
 * combines its three tests with short-circuiting &&, so the ancestor-climbing screen-reader
 * visibility check runs only for elements that already carry a rejected attribute. Disallowed
 * builds the accepted set anew on each call from the role's spec lists, adds AlsoAllowed, then
 * removes NotAllowed.
 */
namespace Dalrotix.Core.Accessibility.Rules;

using System.Collections.Frozen;
using Dalrotix.Core.Accessibility.Aria;

/// <summary>
/// Flags elements visible to screen readers that carry known, non-global <c>aria-*</c>
/// attributes their role does not accept. A role accepts its supported and prohibited
/// attributes plus <see cref="AlsoAllowed"/>, less <see cref="NotAllowed"/>. Without a role,
/// every such attribute counts on a known HTML element and none elsewhere.
/// </summary>
internal sealed class AriaAllowedAttrRule : IAccessibilityRule
{
    /// <summary>Attributes a role accepts beyond its spec lists.</summary>
    internal static readonly FrozenDictionary<string, string[]> AlsoAllowed = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["alert"] = ["aria-expanded"],
        ["alertdialog"] = ["aria-expanded"],
        ["article"] = ["aria-expanded"],
        ["banner"] = ["aria-expanded"],
        ["cell"] = ["aria-expanded"],
        ["combobox"] = ["aria-orientation"],
        ["complementary"] = ["aria-expanded"],
        ["contentinfo"] = ["aria-expanded"],
        ["definition"] = ["aria-expanded"],
        ["dialog"] = ["aria-expanded"],
        ["directory"] = ["aria-expanded"],
        ["document"] = ["aria-expanded"],
        ["feed"] = ["aria-expanded"],
        ["figure"] = ["aria-expanded"],
        ["form"] = ["aria-expanded"],
        ["grid"] = ["aria-expanded", "aria-level"],
        ["group"] = ["aria-expanded"],
        ["heading"] = ["aria-expanded"],
        ["img"] = ["aria-expanded"],
        ["list"] = ["aria-expanded"],
        ["listitem"] = ["aria-expanded"],
        ["log"] = ["aria-expanded"],
        ["main"] = ["aria-expanded"],
        ["marquee"] = ["aria-expanded"],
        ["math"] = ["aria-expanded"],
        ["menu"] = ["aria-expanded"],
        ["menubar"] = ["aria-expanded"],
        ["menuitemcheckbox"] = ["aria-readonly"],
        ["menuitemradio"] = ["aria-readonly"],
        ["navigation"] = ["aria-expanded"],
        ["note"] = ["aria-expanded"],
        ["progressbar"] = ["aria-expanded"],
        ["radio"] = ["aria-required"],
        ["radiogroup"] = ["aria-expanded"],
        ["region"] = ["aria-expanded"],
        ["search"] = ["aria-expanded"],
        ["slider"] = ["aria-required"],
        ["status"] = ["aria-expanded"],
        ["table"] = ["aria-expanded"],
        ["tablist"] = ["aria-expanded", "aria-level"],
        ["tabpanel"] = ["aria-expanded"],
        ["term"] = ["aria-expanded"],
        ["timer"] = ["aria-expanded"],
        ["toolbar"] = ["aria-expanded"],
        ["tooltip"] = ["aria-expanded"],
        ["tree"] = ["aria-expanded"],
        ["treegrid"] = ["aria-expanded", "aria-level"],
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Attributes taken away from a role's accepted set.</summary>
    internal static readonly FrozenDictionary<string, string[]> NotAllowed = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["graphics-object"] = ["aria-activedescendant"],
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>HTML element names known to the ARIA tables' element rules.</summary>
    private static readonly FrozenSet<string> HtmlElements =
        AriaTables.Default.ElementRules.SelectMany(r => r.Elements).ToFrozenSet(StringComparer.Ordinal);

    public string Id => "aria-allowed-attr";
    public IReadOnlyCollection<string> Tags => ["cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// ToList materialises the result, so the walk runs once; Disallowed(n).Any() stops at the
    /// first rejected attribute it finds.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        AriaRuleSupport.Walk(snapshot, cancellationToken)
            .Where(n => n.IsElement && Disallowed(n).Any() &&
                        SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();

    /// <summary>
    /// The known, non-global <c>aria-*</c> attributes present on `element` that its role does
    /// not accept.
    /// </summary>
    internal static IEnumerable<string> Disallowed(SnapshotNode element)
    {
        // Early exit for elements with no aria attribute at all, before any name lists are built.
        if (!AriaRuleSupport.HasAriaAttribute(element))
        {
            return [];
        }

        // Global attributes and unknown names are never judged here; ToList lets the count test
        // and the final filter share one pass over the attribute names.
        var candidates = AriaRuleSupport.AriaAttributeNames(element)
            .Where(a => AriaRuleSupport.IsKnownAttribute(a) && !AriaTables.Default.GlobalAttributes.Contains(a))
            .ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        // A null role means no role applies to this element.
        var role = AriaRuleSupport.Role(element);

        if (role == null)
        {
            // With no role, an element whose tag name appears in the ARIA element rules has every
            // candidate rejected, e.g. aria-checked on such an element; a tag absent from those
            // rules reports nothing.
            return HtmlElements.Contains(element.TagName) ? candidates : [];
        }

        // Prohibited attributes join the accepted set, so this rule does not report them unless
        // NotAllowed later removes them.
        var allowed = new HashSet<string>(AriaTables.Default.SupportedAttributes(role), StringComparer.Ordinal);
        allowed.UnionWith(AriaTables.Default.ProhibitedAttributes(role));
        // Roles missing from the table fall back to an empty array; e.g. role grid with aria-level
        // is accepted through its entry here.
        allowed.UnionWith(AlsoAllowed.GetValueOrDefault(role, []));
        // Subtraction runs last so it overrides every earlier source: aria-activedescendant on
        // graphics-object is reported even if the tables list it as supported.
        allowed.ExceptWith(NotAllowed.GetValueOrDefault(role, []));

        // Lazy: filtered when the caller enumerates, against the allowed set built in this call.
        return candidates.Where(a => !allowed.Contains(a));
    }
}
