using System.Text.RegularExpressions;
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-valid-attr-value</c> - ARIA attribute values must be valid; see
/// <see href="https://dequeuniversity.com/rules/axe/4.4/aria-valid-attr-value?application=axeAPI"/>
/// </summary>
internal sealed partial class AriaValidAttrValueRule : IAccessibilityRule
{
    /// <summary>
    /// The least value of each bounded integer attribute - zero for <c>aria-rowspan</c>, and -1,
    /// meaning unknown, for the counts (<c>aria-colcount</c>, <c>aria-rowcount</c>, <c>aria-setsize</c>).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> IntegerMinimum = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["aria-level"] = 1, ["aria-colindex"] = 1, ["aria-rowindex"] = 1, ["aria-posinset"] = 1, ["aria-colspan"] = 1,
        ["aria-rowspan"] = 0, ["aria-colcount"] = -1, ["aria-rowcount"] = -1, ["aria-setsize"] = -1
    };

    public string Id => "aria-valid-attr-value";

    public IReadOnlyCollection<string> Tags => ["cat.aria", "wcag2a", "wcag412", "EN-301-549", "EN-9.4.1.2"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        AriaRuleSupport.Walk(snapshot, cancellationToken)
            .Where(n => n.IsElement && HasInvalidValue(n) && SnapshotVisibility.IsVisibleToScreenReaders(n))
            .ToList();

    private static bool HasInvalidValue(SnapshotNode element)
    {
        // Unknown names are skipped here, since aria-valid-attr reports them.
        foreach (string attribute in AriaRuleSupport.AriaAttributeNames(element))
        {
            if (!AriaRuleSupport.IsKnownAttribute(attribute) || !AriaTables.Default.TryGetAttribute(attribute, out var info))
                continue;

            string? value = element.Attr(attribute);
            // Empty or absent values are never reported.
            if (!string.IsNullOrEmpty(value) && IsInvalid(element, info, value))
                return true;
        }

        return false;
    }

    private static bool IsInvalid(SnapshotNode element, AriaAttribute attribute, string value)
    {
        // aria-current accepts any value here.
        if (attribute.Name == "aria-current")
            return false;

        // aria-describedby and aria-labelledby are never reported by this rule, however they
        // resolve.
        if (attribute.Name is "aria-describedby" or "aria-labelledby")
            return false;

        if (attribute.Name == "aria-errormessage")
            return IsInvalidErrorMessage(element, value);

        switch (attribute.Type)
        {
            case AriaValueType.TrueFalse:
            case AriaValueType.TrueFalseUndefined:
            case AriaValueType.Tristate:
            case AriaValueType.Token:
                // Single-value types compare without regard to case. TokenList below compares
                // ordinally.
                return !attribute.Values.Contains(value, StringComparer.OrdinalIgnoreCase);

            case AriaValueType.TokenList:
                string[] tokens = AriaRuleSupport.Tokens(value);
                // A token list that holds only whitespace is invalid.
                return tokens.Length == 0 || tokens.Any(t => !attribute.Values.Contains(t, StringComparer.Ordinal));

            case AriaValueType.Integer:
                // "+3" passes the pattern, while "3.0" and "" fail it. aria-level="0" matches the
                // pattern but is below the minimum of 1.
                if (!IntegerPattern().IsMatch(value))
                    return true;

                // Integers without a minimum admit any number at all.
                return IntegerMinimum.TryGetValue(attribute.Name, out int minimum) && (RuleSupport.ParseLeadingInt(value) ?? int.MinValue) < minimum;

            case AriaValueType.Number:
                // "5", "5." and ".5" pass, while "1e3" and "." fail.
                return !NumberPattern().IsMatch(value);

            case AriaValueType.IdReference:
                string[] referenced = AriaRuleSupport.Tokens(value);
                // A blank reference passes. Two or more tokens fail, and a single token fails
                // unless its id resolves.
                return referenced.Length > 0 && (referenced.Length > 1 || AriaRuleSupport.FindById(element, referenced[0]) == null);

            case AriaValueType.IdReferenceList:
                // A collapsed element, or a popup for aria-controls, skips the reference check
                // entirely.
                if (attribute.Name is "aria-controls" or "aria-owns" && IsCollapsedOrPopup(element, attribute.Name))
                    return false;

                string[] referents = AriaRuleSupport.Tokens(value);
                // The list passes if any one id resolves.
                return referents.Length > 0 && !referents.Any(id => AriaRuleSupport.FindById(element, id) != null);

            default:
                return false;
        }
    }

    /// <summary>
    /// <c>aria-controls</c> and <c>aria-owns</c> make no sense on a collapsed element, or one
    /// whose widget is collapsed - and axe does not complain about the reference then, because
    /// the target is not supposed to be there.
    /// </summary>
    private static bool IsCollapsedOrPopup(SnapshotNode element, string attribute)
    {
        // Only the exact lower-case "false" counts as collapsed.
        if (string.Equals(element.Attr("aria-expanded"), "false", StringComparison.Ordinal))
            return true;

        return attribute == "aria-controls"
            && element.Attr("aria-haspopup") is { } popup
            && !string.Equals(popup, "false", StringComparison.Ordinal);
    }

    private static bool IsInvalidErrorMessage(SnapshotNode element, string value)
    {
        string? invalid = element.Attr("aria-invalid");
        // The message is checked only while aria-invalid is present and is not the exact
        // lower-case "false".
        if (invalid == null || string.Equals(invalid, "false", StringComparison.Ordinal))
            return false;

        // With aria-invalid set to anything else, a blank message is not reported...
        if (RuleSupport.IsBlank(value))
            return false;

        // ...and the message must be an ID reference - not a space-separated list - and an
        // element it names must be visible to a screen reader and either have an alert role (or
        // aria-live), or be what aria-describedby reads.
        if (value.Any(char.IsWhiteSpace))
            return true;

        // An id that does not resolve is not reported.
        if (AriaRuleSupport.FindById(element, value) is not { } target)
            return false;

        return !SnapshotVisibility.IsVisibleToScreenReaders(target)
            || !(string.Equals(target.Attr("role"), "alert", StringComparison.Ordinal)
                || target.Attr("aria-live") is "polite" or "assertive"
                || AriaRuleSupport.Tokens(element.Attr("aria-describedby")).Contains(value, StringComparer.Ordinal));
    }

    /// <summary>axe's <c>integer</c> check - one or more digits, optionally signed, nothing else.</summary>
    [GeneratedRegex("^[+-]?[0-9]+$")]
    private static partial Regex IntegerPattern();

    /// <summary>axe's <c>number</c> check - optionally signed digits with an optional fraction, or a bare fraction.</summary>
    [GeneratedRegex("^[+-]?([0-9]+(\\.[0-9]*)?|\\.[0-9]+)$")]
    private static partial Regex NumberPattern();
}
