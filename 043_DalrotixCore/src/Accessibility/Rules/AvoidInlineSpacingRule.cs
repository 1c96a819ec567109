using System.Globalization;
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Inline text spacing cannot be overridden without losing content.
/// </summary>
internal sealed class AvoidInlineSpacingRule : IAccessibilityRule
{
    /// <summary>
    /// CSS wide-keyword values: inherit, revert, revert-layer and unset. They do not select one of the consistent thresholds.
    /// </summary>
    private static readonly HashSet<string> CssWideKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "inherit", "unset", "revert", "revert-layer"
    };

    /// <summary>
    /// Gets the Rule Engine rule identifier.
    /// </summary>
    public string Id => "avoid-inline-spacing";

    /// <summary>
    /// Gets the fixed Rule Engine tags.
    /// </summary>
    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.structure", "wcag21aa", "wcag1412", "EN-301-549", "EN-9.1.4.12", "ACT",
    };

    /// <summary>
    /// Gets the computed styles required by the rule.
    /// </summary>
    public IReadOnlyCollection<string> ComputedStyles =>
        SnapshotVisibility.OnScreenStyles
            .Concat(new[] { "font-size", "letter-spacing", "word-spacing", "line-height" })
            .ToArray();

    /// <summary>
    /// Gets the snapshot data requirements.
    /// </summary>
    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    /// <summary>
    /// Evaluates the accessibility snapshot.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElement && n.Attr("style") is { } style && Violates(n, style))
            .ToList();

    /// <summary>
    /// Returns whether a visible element declares a spacing style with <c>!important</c> below its threshold.
    /// </summary>
    private static bool Violates(SnapshotNode element, string style)
    {
        // Only spacing properties declared with !important in the style attribute count; without
        // any of them the element cannot fail.
        var important = ImportantDeclarations(style);
        if (important.Count == 0 || element.Layout is not { } layout
            || !SnapshotVisibility.IsVisibleOnScreen(element) || !SnapshotVisibility.IsVisibleToScreenReaders(element))
        {
            return false;
        }

        // Every threshold is a ratio to font size, so a missing, non-px or zero font size leaves
        // nothing to compare against.
        if (Px(layout.Style("font-size")) is not { } size || size <= 0)
        {
            return false;
        }

        // A computed value that does not parse as px falls back to 0, the normal letter spacing,
        // so it always counts as below 0.12.
        if (important.Contains("letter-spacing") && Ratio(Px(layout.Style("letter-spacing"), 0)!.Value, size) < 0.12)
        {
            return true;
        }

        // Word spacing is held to 0.16 of the font size; an unparseable value is treated as 0 and
        // so fails.
        if (important.Contains("word-spacing") && Ratio(Px(layout.Style("word-spacing"), 0)!.Value, size) < 0.16)
        {
            return true;
        }

        if (!important.Contains("line-height"))
        {
            return false;
        }

        // A line height that does not parse as px, such as normal, is taken as one font size, a
        // ratio of 1.
        var px = Px(layout.Style("line-height"), size)!.Value;
        var bounds = layout.Bounds;
        // Only an element at least one and a half line heights tall counts, so it holds two or
        // more lines; e.g. 16px text with a 20px line height and a 40px box fails, since the ratio
        // is 1.25.
        return px > 0 && bounds.Length == 4 && bounds[3] >= px * 1.5 && Ratio(px, size) < 1.5;
    }

    /// <summary>
    /// Divides a computed size by font size and rounds to two decimal places.
    /// </summary>
    internal static double Ratio(double px, double fontSize) =>
        Math.Round(px / fontSize * 100, MidpointRounding.AwayFromZero) / 100;

    /// <summary>
    /// Gets spacing properties carrying <c>!important</c> in a style attribute.
    /// </summary>
    internal static HashSet<string> ImportantDeclarations(string style)
    {
        // Ordinal comparison is enough because property names are lowercased before they are
        // added.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var declaration in style.Split(';'))
        {
            // A declaration without a colon, such as empty text after a trailing semicolon, is
            // skipped.
            var colon = declaration.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;
            }

            var property = declaration[..colon].Trim().ToLowerInvariant();
            if (property is not ("letter-spacing" or "word-spacing" or "line-height"))
            {
                continue;
            }

            var value = declaration[(colon + 1)..];
            // The last '!' is used, so only a trailing !important flag is recognised.
            var at = value.LastIndexOf('!');
            // A wide keyword leaves the value to the cascade, so it is not counted as a fixed
            // spacing.
            if (at >= 0 && string.Equals(value[(at + 1)..].Trim(), "important", StringComparison.OrdinalIgnoreCase)
                && !CssWideKeywords.Contains(value[..at].Trim()))
            {
                result.Add(property);
            }
        }

        return result;
    }

    /// <summary>
    /// Parses a computed <c>px</c> length or applies the property's normal value.
    /// </summary>
    private static double? Px(string? value, double? normal = null) =>
        value is not null && value.EndsWith("px", StringComparison.Ordinal)
        && double.TryParse(value[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
            ? px
            : normal;
}
