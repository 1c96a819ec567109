using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>meta-refresh: A delayed refresh of up to 72000 seconds (20 hours) fails.</summary>
internal sealed class MetaRefreshRule : IAccessibilityRule
{
    public string Id => "meta-refresh";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.time-and-media", "wcag2a", "wcag221", "TTv5", "TT8.a", "EN-301-549", "EN-9.2.2.1",
    ];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => MetaRefresh.Delayed(snapshot, cancellationToken)
            .Where(m => MetaRefresh.IsWithinTwentyHours(m.Seconds))
            .Select(m => m.Node);
}

/// <summary>meta-refresh-no-exceptions: A delayed refresh of more than 20 hours fails too.</summary>
internal sealed class MetaRefreshNoExceptionsRule : IAccessibilityRule
{
    public string Id => "meta-refresh-no-exceptions";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.time-and-media", "wcag2aaa", "wcag224", "wcag325",
    ];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => MetaRefresh.Delayed(snapshot, cancellationToken)
            .Where(m => !MetaRefresh.IsWithinTwentyHours(m.Seconds))
            .Select(m => m.Node);
}

internal static class MetaRefresh
{
    /// <summary>
    /// Inclusive bound: exactly 72000 seconds is within, and goes to meta-refresh, not to
    /// meta-refresh-no-exceptions.
    /// </summary>
    public const double TwentyHours = 72_000d;

    public static bool IsWithinTwentyHours(double seconds) => seconds <= TwentyHours;

    public static IEnumerable<(SnapshotNode Node, double Seconds)> Delayed(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        foreach (SnapshotNode root in RuleSupport.Documents(snapshot, cancellationToken))
        foreach (SnapshotNode node in RuleSupport.DescendantsInDocument(root, cancellationToken))
        {
            if (!node.IsElement || !node.IsElementNamed("meta")
                || !string.Equals(node.Attr("http-equiv"), "refresh", StringComparison.OrdinalIgnoreCase))
                continue;

            // A zero delay, or content with no readable delay, is never reported by either rule.
            if (Delay(node.Attr("content")) is { } seconds && seconds > 0)
                yield return (node, seconds);
        }
    }

    /// <summary>
    /// The delay in seconds at the start of a refresh's content attribute:
    /// leading whitespace, digits with an optional fraction, and then the end,
    /// whitespace, a comma or a semicolon. Null when there is no such delay.
    /// </summary>
    internal static double? Delay(string? content)
    {
        if (content is null)
            return null;

        int start = 0;
        // char.IsWhiteSpace accepts any Unicode whitespace, not only ASCII.
        while (start < content.Length && char.IsWhiteSpace(content[start]))
            start++;

        int digitsStart = start;
        while (start < content.Length && char.IsAsciiDigit(content[start]))
            start++;
        if (start == digitsStart)
            return null;

        int fractionEnd = start;
        if (start < content.Length && content[start] == '.')
        {
            start++;
            while (start < content.Length && char.IsAsciiDigit(content[start]))
                start++;

            // Further points and digits are skipped but not parsed.
            fractionEnd = start;
            // The precedence reads as (is '.') or (>= '0' and <= '9'), so "1.5.3" stops reading at
            // "1.5" and still passes the check below.
            while (start < content.Length && content[start] is '.' or >= '0' and <= '9')
                start++;
        }

        // Anything else directly after the number makes the value invalid.
        if (start < content.Length && !char.IsWhiteSpace(content[start])
            && content[start] is not (',' or ';'))
            return null;

        string digits = content[digitsStart..fractionEnd];

        // A point with no digits after it is dropped.
        if (digits.EndsWith('.'))
            digits = digits[..^1];

        // Only digits and at most one point remain, so Parse cannot fail here.
        return double.Parse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }
}
