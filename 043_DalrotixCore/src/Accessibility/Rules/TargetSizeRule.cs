namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// 2.5.8 Target Size (Minimum): an interactive element is at least 24px in both dimensions, or has
/// enough unobscured area around it - a circle of the minimum diameter between any two of them.
/// Sizes are CSS pixels.
/// </summary>
/// <remarks>
/// <para>
/// The area test only applies to small targets: a target under the minimum in either dimension fails
/// when another tabbable target in the same document, and equally fixed or not, comes within the
/// circle around its centre. A target inline in running text is not reported, and neither is one
/// whose content overflows its box.
/// </para>
/// <para>
/// "Interactive" is a focusable, screen-reader visible element with a widget role outside vector
/// graphics; a roleless element with a click handler is not a target.
/// </para>
/// </remarks>
internal sealed class TargetSizeRule : IAccessibilityRule
{
    /// <summary>The threshold, in CSS pixels, under which a target needs the area beside it.</summary>
    private const double MinimumSize = 24.0;

    /// <summary>
    /// Half the minimum size - the radius of the circle centred on an undersized target. The
    /// comparisons against it are strict.
    /// </summary>
    private const double Radius = MinimumSize / 2.0;

    /// <summary>Reported as "target-size".</summary>
    public string Id => "target-size";

    /// <summary>cat.sensory-and-visual-cues, wcag22aa, wcag258.</summary>
    public IReadOnlyCollection<string> Tags => ["cat.sensory-and-visual-cues", "wcag22aa", "wcag258"];

    /// <summary>The visibility styles, plus display for inline targets and position for fixed ones.</summary>
    public IReadOnlyCollection<string> ComputedStyles =>
        [.. SnapshotVisibility.Styles, "display", "position"];

    /// <summary>Bounds for the size scan.</summary>
    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    /// <summary>
    /// A tabbable target the area test fails: undersized, not overflowing, not inline in text, and
    /// with another tabbable target inside the circle around it.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Every interactive element is collected first, whatever its size, because an undersized
        // target can be crowded by a full-size neighbour; the pairing pass needs them all.
        var targets = new List<Target>();
        foreach (var element in snapshot.Descendants(cancellationToken))
        {
            // Elements without a four-value bounds array were not laid out and take no part in
            // either side of the pairing.
            if (!IsTarget(element) || element.Layout is not { Bounds: [var x, var y, var width, var height] })
            {
                continue;
            }

            // A zero or negative width or height has no area to tap or to crowd, so it is neither
            // reported nor counted as a neighbour.
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            targets.Add(new Target(
                element, x, y, width, height,
                Tabbable: Focus.IsTabbable(element),
                Overflowing: Overflows(element, x, y, width, height, cancellationToken),
                Fixed: IsFixed(element)));
        }

        var failures = new List<SnapshotNode>();
        // The pairing is quadratic: each undersized target is tested against every collected
        // target, so 1,000 targets means up to a million pair checks.
        for (var index = 0; index < targets.Count; index++)
        {
            // Cancellation is checked once per 1024 targets rather than per pair, which keeps the
            // check off the hot path.
            if (index % 1024 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var target = targets[index];

            // The cheap flags are tested first so that the inline-text walk and the scan over all
            // targets only run for tabbable, non-overflowing, undersized targets.
            if (target.Tabbable && !target.Overflowing && target.Undersized && !IsInlineInText(target.Node, cancellationToken)
                && targets.Any(other => !other.Node.Equals(target.Node)
                    && other.Node.DocumentIndex == target.Node.DocumentIndex
                    && other.Tabbable
                    && other.Fixed == target.Fixed
                    && TooClose(target, other)))
            {
                // Each failing target is added once, however many neighbours crowd it.
                failures.Add(target.Node);
            }
        }

        return failures;
    }

    private static bool IsTarget(SnapshotNode element) =>
        element.IsElement
        && Roles.IsWidgetTyped(AriaRuleSupport.Role(element))
        && !IsInSvg(element)
        && Focus.IsFocusable(element)
        && SnapshotVisibility.IsVisibleToScreenReaders(element);

    /// <summary>
    /// Two tests: whether the other's box comes inside the circle around this target's centre, and,
    /// when both are undersized, whether the two circles overlap.
    /// </summary>
    private static bool TooClose(Target target, Target other)
    {
        // Clamping the centre into the other box gives the nearest point of that box; for a centre
        // inside the box the distance is zero.
        var dx = target.CentreX - Math.Clamp(target.CentreX, other.X, other.X + other.Width);
        var dy = target.CentreY - Math.Clamp(target.CentreY, other.Y, other.Y + other.Height);

        // Strict comparison: a box edge exactly 12px from the centre does not crowd. Example: a
        // centre at (10,10) and a box starting at x=22 gives dx=-12, so 144 < 144 is false.
        if ((dx * dx) + (dy * dy) < Radius * Radius)
        {
            return true;
        }

        // A full-size neighbour only fails the target through its box; it has no circle of its
        // own.
        if (!other.Undersized)
        {
            return false;
        }

        var betweenX = target.CentreX - other.CentreX;
        var betweenY = target.CentreY - other.CentreY;
        // Two undersized centres need to be at least 24px apart, the sum of both radii. Centres
        // 23px apart fail, 24px apart pass.
        return (betweenX * betweenX) + (betweenY * betweenY) < (Radius * 2.0) * (Radius * 2.0);
    }

    /// <summary>Whether any descendant reaches outside the target's own box.</summary>
    private static bool Overflows(SnapshotNode element, double x, double y, double w, double h, CancellationToken cancellationToken) =>
        RuleSupport.DescendantsInDocument(element, cancellationToken).Any(n =>
            n.IsElement
            && n.Layout is { Bounds: [var cx, var cy, var cw, var ch] }
            && cw > 0 && ch > 0
            && (cx < x || cy < y || cx + cw > x + w || cy + ch > y + h));

    /// <summary>
    /// Whether the target is display:inline within running text: the walk up passes inline,
    /// display:contents and unstyled ancestors in the same document, and the block it reaches holds
    /// non-blank text outside any focusable widget.
    /// </summary>
    private static bool IsInlineInText(SnapshotNode element, CancellationToken cancellationToken)
    {
        // Only a target that is itself display:inline can be inline in text; a missing style
        // counts as not inline here.
        if (element.Layout?.Style("display") is not "inline")
        {
            return false;
        }

        var container = element.Parent;
        // Inline, contents and unstyled ancestors are skipped to reach the enclosing block. The
        // walk stops at a document boundary, so text in a host document never excuses a target
        // inside a frame.
        while (container is { IsElement: true, DocumentIndex: var document } c
            && document == element.DocumentIndex
            && c.Layout?.Style("display") is "inline" or "contents" or null)
        {
            container = c.Parent;
        }

        // With no element ancestor left there is no block to hold running text, so the target
        // stays reportable.
        if (container is not { IsElement: true } block)
        {
            return false;
        }

        // Text inside another widget is not running text.
        return RuleSupport.DescendantsInDocument(block, cancellationToken).Any(n =>
            n.IsText && !RuleSupport.IsBlank(n.NodeValue) && !IsInWidget(n, block));
    }

    private static bool IsInWidget(SnapshotNode node, SnapshotNode container)
    {
        var ancestor = node.Parent;
        // The walk stops at the block, so a widget at or above the block does not make its text
        // count as widget text.
        while (ancestor is { IsElement: true } a && !a.Equals(container))
        {
            if (Roles.IsWidgetTyped(AriaRuleSupport.Role(a)) && Focus.IsFocusable(a))
            {
                return true;
            }

            ancestor = a.Parent;
        }

        return false;
    }

    private static bool IsFixed(SnapshotNode element)
    {
        var node = (SnapshotNode?)element;
        // Fixed position is inherited from any ancestor in the same document. Pairing only
        // compares targets with the same flag, because fixed and scrolling targets move against
        // each other.
        while (node is { IsElement: true, DocumentIndex: var document } n && document == element.DocumentIndex)
        {
            if (n.Layout?.Style("position") == "fixed")
            {
                return true;
            }

            node = n.Parent;
        }

        return false;
    }

    /// <summary>Whether the element is, or is inside, an svg element.</summary>
    private static bool IsInSvg(SnapshotNode element)
    {
        var node = (SnapshotNode?)element;
        // Unlike the fixed walk, this one crosses document boundaries, so an element whose frame
        // sits in an svg is also left out.
        while (node is { IsElement: true } n)
        {
            if (n.IsElementNamed("svg"))
            {
                return true;
            }

            node = n.Parent;
        }

        return false;
    }

    /// <summary>An interactive element's box, with the facts the pairing needs.</summary>
    private sealed record Target(
        SnapshotNode Node, double X, double Y, double Width, double Height,
        bool Tabbable, bool Overflowing, bool Fixed)
    {
        /// <summary>The box's middle on the x axis.</summary>
        public double CentreX => X + (Width / 2.0);

        /// <summary>The box's middle on the y axis.</summary>
        public double CentreY => Y + (Height / 2.0);

        /// <summary>Below the minimum in either dimension.</summary>
        public bool Undersized => Width < MinimumSize || Height < MinimumSize;
    }
}
