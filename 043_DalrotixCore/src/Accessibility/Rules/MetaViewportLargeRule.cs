using System.Text.RegularExpressions;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Flags viewports whose maximum-scale parses to at least 2 but below 5; a lower value or disabled
/// zoom is left to BlocksZoom.
/// </summary>
internal sealed class MetaViewportLargeRule : IAccessibilityRule
{
    public string Id => "meta-viewport-large";

    public IReadOnlyCollection<string> Tags => ["cat.sensory-and-visual-cues", "best-practice"];

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) =>
        MetaViewport.Elements(snapshot, cancellationToken)
            .Where(m => m.Viewport.LimitsZoomBelowFive)
            .Select(m => m.Element);
}

internal static partial class MetaViewport
{
    /// <summary>
    /// Yields each viewport meta element with a content attribute, paired with its parsed settings;
    /// one without content is skipped.
    /// </summary>
    public static IEnumerable<(SnapshotNode Element, Viewport Viewport)> Elements(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        foreach (var element in RuleSupport.DescendantsInDocument(snapshot.Root, cancellationToken))
        {
            if (!element.IsElement || !element.IsElementNamed("meta") || !string.Equals(element.Attr("name"), "viewport", StringComparison.Ordinal))
                continue;

            var content = element.Attr("content");
            if (content is not null)
                yield return (element, Parse(content));
        }
    }

    /// <summary>Reads a viewport <c>content</c> value.</summary>
    internal static Viewport Parse(string content)
    {
        string? userScalable = null;
        string? maximumScale = null;

        // Commas and semicolons both separate settings, so "a=1;b=2" reads as two entries.
        foreach (var part in content.Split([',', ';']))
        {
            var bits = part.Split('=');
            if (bits.Length < 2)
                continue;

            // Only the text before the first '=' names a setting and only the text after it is the
            // value; anything after a second '=' is dropped.
            var name = bits[0].Trim().ToLowerInvariant();
            var value = bits[1].Trim().ToLowerInvariant();
            if (value.Length == 0)
                continue;

            // A negative maximum-scale is ignored outright, so an earlier valid maximum-scale is
            // kept rather than overwritten.
            if (name == "maximum-scale" && ParseFloat(value) < 0)
                continue;

            // A later occurrence of a setting replaces an earlier one.
            if (name == "user-scalable")
                userScalable = value;
            else if (name == "maximum-scale")
                maximumScale = value;
        }

        // user-scalable=no locks zoom outright; maximum-scale=yes counts as a maximum-scale of exactly 1.
        var numericUserScalable = ParseFloat(userScalable);
        // A numeric user-scalable strictly between -1 and 1 also disables zoom, so "0" and "0.5"
        // do, while "1" and "-1" do not.
        var disablesZoom = userScalable == "no" || (numericUserScalable is > -1 and < 1);
        var numericMaximumScale = ParseFloat(maximumScale);

        return new Viewport(
            DisablesZoom: disablesZoom,
            MaximumScale: maximumScale == "yes" ? 1 : numericMaximumScale,
            NumericMaximumScale: numericMaximumScale);
    }

    /// <summary>
    /// Parses the leading float of a value the way <c>parseFloat</c> does, rather than requiring the whole value to be a
    /// number. That is what lets <c>maximum-scale="2abc"</c> read as <c>2</c>.
    /// </summary>
    internal static double? ParseFloat(string? value)
    {
        // Null passes through so an absent setting stays distinct from one that does not read as a
        // number.
        if (value is null)
            return null;

        var match = LeadingNumber().Match(value.TrimStart());
        if (!match.Success)
            return null;

        // Invariant culture keeps "1.5" from reading as 15 under cultures that use a comma as the
        // decimal separator.
        return double.Parse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts "2.", ".5" and "1e3", but not a bare "." or "e3"; the match is anchored to the
    /// start.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?")]
    private static partial Regex LeadingNumber();

    internal readonly record struct Viewport(bool DisablesZoom, double? MaximumScale, double? NumericMaximumScale)
    {
        /// <summary>
        /// Whether zoom is disabled or a maximum-scale below 2 makes it impossible for the user to zoom the way they like.
        /// </summary>
        public bool BlocksZoom => DisablesZoom || MaximumScale is >= 0 and < 2;

        /// <summary>
        /// Whether a large but valid maximum-scale still confines zoom. A maximum-scale of 5 or more, or none at all,
        /// lets the user zoom as far as they like, as does one that does not read as a number.
        /// </summary>
        public bool LimitsZoomBelowFive => NumericMaximumScale is >= 2 and < 5;
    }
}
