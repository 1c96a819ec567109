namespace Dalrotix.Core.Accessibility;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The visibility of a node: rendering, CSS, and document structure. No rule speaks into the
/// document on its own; the auditor reads these answers out and hands them to its rules.
/// </summary>
internal static class SnapshotVisibility
{
    /// <summary>Computed style properties the visibility rules read.</summary>
    public static readonly IReadOnlyCollection<string> Styles = ["visibility"];

    /// <summary>Extra properties <see cref="IsVisibleOnScreen"/> reads on top of <see cref="Styles"/>.</summary>
    public static readonly IReadOnlyCollection<string> OnScreenStyles =
        ["visibility", "opacity", "position", "overflow-x", "overflow-y", "clip", "clip-path"];

    /// <summary>
    /// Hidden for everyone means not rendered, visibility hidden or collapse on the element (or a
    /// text node's parent), or sitting in a frame that is either of those, at any depth.
    /// </summary>
    public static bool IsHiddenForEveryone(SnapshotNode node)
    {
        // `display:none` removes an element, and everything below it, from the render tree:
        // no box, so no layout. The document has no element to ask about.
        if (!node.IsDocument && IsNotRendered(node))
        {
            return true;
        }

        // Text is hidden iff its parent is, but its own node carries no visibility; that has to
        // be answered for the parent.
        var element = node.IsText ? node.Parent : node;

        if (element is { IsElement: true } styled && IsInvisible(styled))
        {
            return true;
        }

        // Content of a frame that is not rendered or invisible is hidden too, up through every
        // enclosing frame.
        for (var frame = FrameElement(node); frame is { } current; frame = FrameElement(current))
        {
            if (IsNotRendered(current) || IsInvisible(current))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsVisibleToScreenReaders(SnapshotNode node)
    {
        if (IsHiddenForEveryone(node))
        {
            return false;
        }

        // `inert` and `aria-hidden="true"` on the node or any of its ancestors take it out of
        // the accessibility tree.
        for (SnapshotNode? current = node; current is { } ancestor; current = ancestor.Parent)
        {
            if (!ancestor.IsElement)
            {
                continue;
            }

            if (ancestor.Attr("inert") != null)
            {
                return false;
            }

            if (string.Equals(ancestor.Attr("aria-hidden"), "true", StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether `element` opts itself and its descendants out of the accessibility tree: not
    /// rendered at all, `inert`, or `aria-hidden="true"`. A distinct predicate rather than
    /// <see cref="IsVisibleToScreenReaders"/>, which answers for the element's ancestors too.
    /// </summary>
    public static bool HidesSubtreeFromScreenReaders(SnapshotNode element)
    {
        return IsNotRendered(element)
               || element.Attr("inert") != null
               || string.Equals(element.Attr("aria-hidden"), "true", StringComparison.Ordinal);
    }

    /// <summary>Whether `element` itself is hidden: its computed <c>visibility</c> is
    /// <c>hidden</c> or <c>collapse</c>. Own styles only, which is why <c>display:none</c> and
    /// <c>aria-hidden</c> stay out of this.</summary>
    public static bool IsInvisibleItself(SnapshotNode element) => IsInvisible(element);

    /// <summary>
    /// Whether `element` is painted where a user can come to see it: not hidden for everyone,
    /// laid out with a box that does not lie entirely above or left of the page, not a
    /// zero-area box that clips its overflow, not faded out or clipped away by itself or an
    /// ancestor, and not outside the bounds of an ancestor in its own document that clips its
    /// overflow.
    /// </summary>
    public static bool IsVisibleOnScreen(SnapshotNode element)
    {
        if (IsHiddenForEveryone(element) || element.Layout is not { } layout)
        {
            return false;
        }

        var bounds = layout.Bounds.ToArray();
        if (bounds.Length == 4)
        {
            // Bounds are x, y, width, height. A box whose right or bottom edge is at or before 0
            // lies wholly above or left of the page; x = -100 with width 100 gives 0, so it is off
            // screen.
            if (bounds[0] + bounds[2] <= 0 || bounds[1] + bounds[3] <= 0)
            {
                return false;
            }

            // A zero-width or zero-height box can still paint overflowing content, so it only
            // counts as invisible when it also clips that overflow.
            if ((bounds[2] <= 0 || bounds[3] <= 0) && ClipsOverflow(layout))
            {
                return false;
            }
        }

        // The walk starts at the element itself, so its own opacity and clip count as well as
        // every ancestor's, across frames too.
        for (SnapshotNode? current = element; current is { } node; current = node.Parent)
        {
            if (!node.IsElement || node.Layout is not { } ancestor)
            {
                continue;
            }

            // Only the exact string "0" counts; a value such as "0.0" does not.
            if (ancestor.Style("opacity") == "0" || IsClippedAway(ancestor))
            {
                return false;
            }

            // Overflow clipping is only compared within the element's own document, since a
            // frame's coordinates are not those of the enclosing page. A shared edge counts as
            // outside: an element starting at x = 200 in an ancestor with left 0 and width 200 is
            // clipped away.
            if (bounds.Length == 4 &&
                !node.Equals(element) &&
                node.DocumentIndex == element.DocumentIndex &&
                ClipsOverflow(ancestor) &&
                ancestor.Bounds.ToArray() is [var left, var top, var width, var height] &&
                (bounds[0] >= left + width || bounds[0] + bounds[2] <= left ||
                 bounds[1] >= top + height || bounds[1] + bounds[3] <= top))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether `layout` clips its overflow on either axis.</summary>
    private static bool ClipsOverflow(SnapshotLayout layout) =>
        layout.Style("overflow-x") is "hidden" or "clip" ||
        layout.Style("overflow-y") is "hidden" or "clip";

    /// <summary>The numeric lengths of a <c>rect(…)</c> clip; parts that don't parse come out
    /// as NaN.</summary>
    private static double[] Lengths(string rect) =>
        [.. rect[5..^1].Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.TryParse(part.Replace("px", "", StringComparison.Ordinal), CultureInfo.InvariantCulture,
                out var value) ? value : double.NaN)];

    /// <summary>
    /// Whether `layout` paints nothing because of its clip: an empty <c>rect(…)</c> on
    /// <c>position:absolute</c> or <c>position:fixed</c>, or a <c>clip-path: inset(…)</c> of at
    /// least 50%.
    /// </summary>
    private static bool IsClippedAway(SnapshotLayout layout)
    {
        var position = layout.Style("position");

        // Legacy clip only takes effect on absolutely positioned boxes, so other positions skip
        // straight to clip-path.
        if (position is "absolute" or "fixed")
        {
            var rect = layout.Style("clip");
            if (rect != null && rect.StartsWith("rect(", StringComparison.Ordinal))
            {
                var rectValues = Lengths(rect);
                if (rectValues.Length == 4)
                {
                    var (top, right, bottom, left) = (rectValues[0], rectValues[1], rectValues[2], rectValues[3]);
                    // Values are in top, right, bottom, left order; rect(0 0 0 0) has bottom <=
                    // top and paints nothing.
                    if (bottom <= top || right <= left)
                    {
                        return true;
                    }
                }
            }
        }

        var clipPath = layout.Style("clip-path");
        if (clipPath == null || clipPath == "none")
        {
            return false;
        }

        if (!clipPath.StartsWith("inset(", StringComparison.Ordinal))
        {
            return false;
        }

        // Skips "inset(" (six characters) and drops the last character, taken to be the closing
        // parenthesis.
        var args = clipPath.Substring(6, clipPath.Length - 1 - 6).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a percentage first argument is judged; a length such as 10px leaves the element
        // visible.
        if (args.Length == 0 || !args[0].EndsWith('%'))
        {
            return false;
        }

        var pct = args[0];
        // An inset of 50% from the top and 50% from the bottom meets in the middle and leaves no
        // area, so 50 and above counts as clipped away.
        return double.TryParse(pct[..^1], CultureInfo.InvariantCulture, out var p) && p >= 50;
    }

    /// <summary>
    /// Whether `node` has no box: neither it nor anything below it in its own document was laid
    /// out. An element without a box of its own may still have boxed descendants.
    /// </summary>
    private static bool IsNotRendered(SnapshotNode node)
    {
        if (node.Layout.HasValue)
        {
            return false;
        }

        // Text has no descendants, so no box means not rendered.
        if (node.IsText)
        {
            return true;
        }

        var children = node.Children;
        var hasGrandchildren = false;
        // A first pass over direct children answers the common case without allocating a stack.
        // Children in another document are frame contents and do not count as this node's boxes.
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i].DocumentIndex != node.DocumentIndex)
            {
                continue;
            }

            if (children[i].Layout.HasValue)
            {
                return false;
            }

            hasGrandchildren |= children[i].Children.Count > 0;
        }

        // No same-document child has a box and none has children of its own, so nothing deeper can
        // be laid out.
        if (!hasGrandchildren)
        {
            return true;
        }

        var pending = new Stack<SnapshotNode>();
        // Pushing in reverse pops children in document order, so the walk is depth-first in order.
        // The direct children are checked again, which is harmless.
        for (var i = children.Count - 1; i >= 0; i--)
        {
            if (children[i].DocumentIndex == node.DocumentIndex)
            {
                pending.Push(children[i]);
            }
        }

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current.Layout.HasValue)
            {
                return false;
            }

            foreach (var child in current.Children)
            {
                // The document-index check keeps the search from going down into a frame's
                // document.
                if (child.DocumentIndex == node.DocumentIndex)
                {
                    pending.Push(child);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The frame element `node` sits in, or <c>null</c> for the document's own tree; walking
    /// up only crosses into a frame once the node's document is exhausted.
    /// </summary>
    private static SnapshotNode? FrameElement(SnapshotNode node)
    {
        var top = node;
        // Climbs to the root of the node's own document. That root's parent, if any, is the frame
        // element hosting it.
        while (!top.IsDocument && top.Parent is { } parent && parent.DocumentIndex == node.DocumentIndex)
        {
            top = parent;
        }

        // A climb that stops without reaching a document node yields null, so frames are walked no
        // further.
        return top.IsDocument ? top.Parent : null;
    }

    private static bool IsInvisible(SnapshotNode element) =>
        element.Layout is { } layout && layout.Style("visibility") is "hidden" or "collapse";
}
