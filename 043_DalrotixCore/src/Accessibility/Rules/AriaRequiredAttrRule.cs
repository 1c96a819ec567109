using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-required-attr</c> — an element with an ARIA role must carry every attribute that role
/// requires: a <c>checkbox</c> without <c>aria-checked</c> is a checkbox assistive technology
/// cannot tell is checked.
/// </summary>
/// <remarks>
/// <para>
/// The role is the element's single explicit role (<see cref="AriaRuleSupport.SingleRole"/>). The
/// required set comes from the role table, with these adjustments: a <c>separator</c> with a numeric
/// <c>tabindex</c> also requires <c>aria-valuenow</c>; a <c>scrollbar</c> does not require
/// <c>aria-controls</c>; an <c>option</c> does not require <c>aria-selected</c>; a collapsed
/// (<c>aria-expanded="false"</c>) <c>combobox</c> does not require <c>aria-controls</c>.
/// </para>
/// <para>
/// An attribute counts as present when it is non-empty, or when the element supplies it natively.
/// Only elements visible to screen readers are reported.
/// </para>
/// </remarks>
internal sealed partial class AriaRequiredAttrRule : IAccessibilityRule
{
    public string Id => "aria-required-attr";

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IReadOnlyCollection<string> Tags =>
        ["cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2"];

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot,
        CancellationToken cancellationToken)
        => AriaRuleSupport.Walk(snapshot, cancellationToken)
            .Where(n => n.IsElement
                && AriaRuleSupport.SingleRole(n) is { } role
                && Missing(n, role).Any()
                && SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();

    /// <summary>
    /// The attributes <paramref name="role"/> requires that <paramref name="element"/> neither carries
    /// (non-empty) nor supplies natively.
    /// </summary>
    internal static IEnumerable<string> Missing(SnapshotNode element, string role)
    {
        var required = new HashSet<string>(AriaTables.Default.RequiredAttributes(role), StringComparer.Ordinal);

        // Any leading integer counts, including a negative tabindex, which adds aria-valuenow for
        // a focusable separator.
        if (role == "separator" && RuleSupport.ParseLeadingInt(element.Attr("tabindex")) is not null)
            required.Add("aria-valuenow");

        if (role == "scrollbar")
            required.Remove("aria-controls");

        if (role == "option")
            required.Remove("aria-selected");

        // Only the exact lowercase "false" relaxes aria-controls; an absent aria-expanded keeps it
        // required.
        if (role == "combobox" && string.Equals(element.Attr("aria-expanded"), "false", StringComparison.Ordinal))
            required.Remove("aria-controls");

        // Required attributes come from a set, so duplicates in the role table are reported once.
        return required.Where(a => !IsPresent(element, a) && !SuppliedNatively(element, a));
    }

    /// <summary>
    /// Whether the element's own HTML state answers the attribute: a checkbox or radio input its
    /// checked state, a range or number input its value, an h1-h6 its level.
    /// </summary>
    private static bool SuppliedNatively(SnapshotNode element, string attribute)
    {
        var type = element.IsElementNamed("input") ? RuleSupport.JsTrim(element.Attr("type") ?? string.Empty).ToLowerInvariant() : null;
        return attribute switch
        {
            "aria-checked" => type is "checkbox" or "radio",
            "aria-valuenow" => type is "range" or "number",
            "aria-level" => RuleSupport.HeadingTagLevel(element) is not null,
            _ => false,
        };
    }

    /// <summary>
    /// An attribute with an empty value counts as missing.
    /// </summary>
    private static bool IsPresent(SnapshotNode element, string attribute)
        => element.Attr(attribute) is { Length: > 0 };
}
