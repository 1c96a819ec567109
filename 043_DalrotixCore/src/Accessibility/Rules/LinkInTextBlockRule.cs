using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Dalrotix.Core.Accessibility.Contrast;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// link-in-text-block. An inline link with text, inside a block that has text
/// of its own on the same line, must be distinguishable from that text by more
/// than colour alone.
///
/// A link passes when it is left for review (a background image on the link or
/// its block, generated content on the link, or a child element in it), when
/// its style differs from the block's (text-decoration-line, font-weight,
/// font-style, font-size, font-family, a non-zero border width, or a visible
/// outline), or when its colours differ enough from the block's.
/// </summary>
internal sealed class LinkInTextBlockRule : IAccessibilityRule
{
    private const double MinimumContrast = 3d;

    public string Id => "link-in-text-block";

    public IReadOnlyCollection<string> Tags { get; } = [
        "cat.color", "wcag2a", "wcag141", "TTv5", "TT13.a", "EN-301-549", "EN-9.1.4.1",
    ];

    public IReadOnlyCollection<string> ComputedStyles =>
        [.. SnapshotVisibility.Styles,
            "display", "color", "background-color", "background-image",
            "text-decoration-line", "font-weight", "font-style", "font-size", "font-family",
            "border-top-width", "border-right-width", "border-bottom-width", "border-left-width",
            "outline-width", "outline-style",
        ];

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        List<SnapshotNode> failing = [];
        // Caches role lookups per node; the block text reader reuses it, so a link's role is
        // computed once across both passes.
        Dictionary<SnapshotNode, bool> links = new();
        // One BlockText per block, shared by every link in that block.
        Dictionary<SnapshotNode, BlockText> blocks = new();

        foreach (SnapshotNode node in snapshot.Descendants(cancellationToken))
        {
            if (!IsLink(node, links))
                continue;
            // Only links whose computed display is exactly "inline" are checked; inline-block and
            // others are skipped.
            if (node.Layout is not { } layout || layout.Style("display") != "inline")
                continue;
            if (!HasText(node, cancellationToken))
                continue;
            if (SnapshotVisibility.IsHiddenForEveryone(node))
                continue;
            // A link with no suitable block ancestor in its own document is skipped rather than
            // failed.
            if (Block(node) is not { Layout: { } blockLayout } block)
                continue;

            BlockText text = BlockTextOf(block, blocks, links, cancellationToken);
            // A link on a line where link text is at least as long as the plain text is skipped,
            // so a line made only of links never fails.
            if (!text.IsInTextBlock(node))
                continue;

            // The order of checks only saves work: review cases, then style differences, then
            // colour, which is the most costly.
            if (IsLeftForReview(node, block))
                continue;
            if (IsDistinguished(layout, blockLayout))
                continue;
            if (ColoursDiffer(node, block))
                continue;

            failing.Add(node);
        }

        return failing;
    }

    // ── the link ──────────────────────────────────────────────────────────

    private static bool IsLink(SnapshotNode node, Dictionary<SnapshotNode, bool> links)
    {
        // Without a role attribute, only an a or area element can be a link.
        if (!node.IsElement || (node.Attr("role") is null && !node.IsElementNamed("a") && !node.IsElementNamed("area")))
            return false;
        // An a or area with no role attribute still goes through AriaRuleSupport.Role, because an
        // a without href may not have the link role.
        if (!links.TryGetValue(node, out bool isLink))
        {
            isLink = AriaRuleSupport.Role(node) == "link";
            links[node] = isLink;
        }
        return isLink;
    }

    private static bool HasText(SnapshotNode node, CancellationToken cancellationToken)
    {
        foreach (SnapshotNode n in RuleSupport.DescendantsInDocument(node, cancellationToken))
            if (n.IsText && !RuleSupport.IsBlank(n.NodeValue))
                return true;
        return false;
    }

    /// <summary>
    /// The nearest ancestor element in the link's document that has a layout
    /// and whose display is neither inline nor contents.
    /// </summary>
    private static SnapshotNode? Block(SnapshotNode link)
    {
        SnapshotNode? node = link.Parent;
        // The walk stops at a document boundary, so a link in a frame never uses the host page's
        // block.
        while (node is { IsElement: true } ancestor
               && ancestor.DocumentIndex == link.DocumentIndex)
        {
            if (ancestor.Layout is { } layout && layout.Style("display") is not ("inline" or "contents"))
                return ancestor;
            node = ancestor.Parent;
        }
        return null;
    }

    // ── the block's text ──────────────────────────────────────────────────

    /// <summary>
    /// The text of a block is read once and shared by every link in it.
    /// </summary>
    private static BlockText BlockTextOf(
        SnapshotNode block, Dictionary<SnapshotNode, BlockText> blocks,
        Dictionary<SnapshotNode, bool> links, CancellationToken cancellationToken)
    {
        if (!blocks.TryGetValue(block, out BlockText? text))
        {
            text = BlockText.Read(block, links, cancellationToken);
            blocks[block] = text;
        }
        return text;
    }

    /// <summary>
    /// A background image on the link or its block, generated content before or
    /// after the link, or a child element in the link: the rule cannot judge
    /// these, so it does not fail the link.
    /// </summary>
    private static bool IsLeftForReview(SnapshotNode link, SnapshotNode block)
    {
        if (HasBackgroundImage(link) || HasBackgroundImage(block)
            || link.HasPseudoElement("before") || link.HasPseudoElement("after"))
            return true;
        // Any element child, even an empty span, leaves the link for review.
        return link.Children.Any(c => c.IsElement);
    }

    private static bool HasBackgroundImage(SnapshotNode element)
    {
        string? image = element.Layout?.Style("background-image");
        // An absent style counts as no image, as does "none".
        return image is not null and not "none";
    }

    // ── the distinctions the rule counts ──────────────────────────────────

    /// <summary>the style differences that set the link apart from its block</summary>
    private static bool IsDistinguished(SnapshotLayout link, SnapshotLayout block)
    {
        // Values are compared as raw strings, so "700" and "bold" would count as different.
        foreach (string style in new[] { "text-decoration-line", "font-weight", "font-style", "font-size", "font-family" })
            if (!string.Equals(link.Style(style), block.Style(style), System.StringComparison.Ordinal))
                return true;

        // Only pixel widths count; a width in any other unit reads as null and is ignored.
        bool borders = new[] { "border-top-width", "border-right-width", "border-bottom-width", "border-left-width" }
            .Any(side => Px(link.Style(side)) is > 0);
        bool outline = link.Style("outline-style") is not (null or "none")
            && Px(link.Style("outline-width")) is > 0;
        return borders || outline;
    }

    private static bool ColoursDiffer(SnapshotNode link, SnapshotNode block)
    {
        // The block's backgrounds are stacked over white, and the link's over
        // the block's, up to the block.
        ContrastColour behind = Background(block, stopAt: null, ContrastColour.White);
        ContrastColour linkBackground = Background(link, block, behind);

        // An unreadable colour on either element lets the link pass, since no ratio can be
        // computed.
        if (ContrastColour.Parse(link.Layout?.Style("color")) is not { } linkColour
            || ContrastColour.Parse(block.Layout?.Style("color")) is not { } blockColour)
            return true;

        // Both text colours are blended over their own backgrounds first, so translucent text is
        // measured as seen.
        double overLink = ContrastColour.ContrastRatio(linkColour.Over(linkBackground), blockColour.Over(behind));
        if (overLink >= MinimumContrast)
            return true;

        double overBlock = ContrastColour.ContrastRatio(linkBackground, behind);
        if (overBlock >= MinimumContrast)
            return true;

        // A ratio that ContrastCheck treats as equal on both checks also passes, which covers
        // results that fall just short of the threshold.
        return ContrastCheck.IsEqualRatio(overLink) && ContrastCheck.IsEqualRatio(overBlock);
    }

    /// <summary>
    /// The colour behind <paramref name="element"/>: the visible background
    /// colours of it and its ancestors, stacked over <paramref name="below"/>.
    /// The walk stops at <paramref name="stopAt"/> and after an opaque
    /// background; a background with alpha zero is skipped.
    /// </summary>
    private static ContrastColour Background(
        SnapshotNode element, SnapshotNode? stopAt, ContrastColour below)
    {
        var chain = new List<ContrastColour>();
        SnapshotNode? node = element;
        // Stops at the element's document boundary or at stopAt, which is never itself included.
        while (node is { IsElement: true } n && n.DocumentIndex == element.DocumentIndex && !n.Equals(stopAt))
        {
            if (ContrastColour.Parse(n.Layout?.Style("background-color")) is { } colour && colour.A > 0)
            {
                chain.Add(colour);
                // Nothing below an opaque layer shows through, so the walk ends there.
                if (colour.IsOpaque)
                    break;
            }
            node = n.Parent;
        }

        ContrastColour stacked = below;
        // The chain runs innermost first, so it is stacked from the end. For example, with [link
        // 50% red, parent opaque blue], blue goes over below first and red over that.
        for (int i = chain.Count - 1; i >= 0; i--)
            stacked = chain[i].Over(stacked);
        return stacked;
    }

    /// <summary>A length given in pixels, or null.</summary>
    private static double? Px(string? value)
        => value is not null && value.EndsWith("px", System.StringComparison.Ordinal)
            && double.TryParse(value[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double px)
            ? px
            : null;

    // ── block text ────────────────────────────────────────────────────────

    /// <summary>
    /// The collapsed length of each line of a block, split into the text
    /// outside links and the text inside them, and which line each link in the
    /// block falls on.
    /// </summary>
    private sealed class BlockText
    {
        private readonly List<(int Sentence, int Element)> _segments;
        private readonly Dictionary<SnapshotNode, int> _segmentOfLink;

        /// <summary>
        /// Lines are indexed the same way in segments and in the link map: index 0 is the text
        /// before the first br.
        /// </summary>
        private BlockText(List<(int, int)> segments, Dictionary<SnapshotNode, int> segmentOfLink)
        {
            _segments = segments;
            _segmentOfLink = segmentOfLink;
        }

        /// <summary>
        /// The link's line has more text outside links than inside them.
        /// </summary>
        public bool IsInTextBlock(SnapshotNode link)
            => _segmentOfLink.TryGetValue(link, out int line)
                && _segments[line].Sentence > _segments[line].Element;

        /// <summary>one entry per line, of the text outside links and the text inside them</summary>
        public static BlockText Read(
            SnapshotNode block, Dictionary<SnapshotNode, bool> links, CancellationToken cancellationToken)
        {
            // A <br> starts a new line.
            var sentence = new List<StringBuilder> { new() };
            var element = new List<StringBuilder> { new() };
            var segmentOfLink = new Dictionary<SnapshotNode, int>();

            foreach (SnapshotNode child in RuleSupport.DescendantsInDocument(block, cancellationToken))
            {
                if (child.IsElementNamed("br"))
                {
                    sentence.Add(new StringBuilder());
                    element.Add(new StringBuilder());
                    continue;
                }

                // A link node only records its line; its text arrives later as descendant text
                // nodes and is sent to the link side by InsideLink.
                if (IsLink(child, links))
                {
                    // The line is the one open when the link starts, so a br inside a link does
                    // not move the link itself.
                    segmentOfLink[child] = sentence.Count - 1;
                    continue;
                }

                if (child.IsText && !SnapshotVisibility.IsHiddenForEveryone(child))
                    (InsideLink(child, block, links) ? element : sentence)[^1].Append(child.NodeValue);
            }

            var segments = new List<(int, int)>(sentence.Count);
            var collapsed = new StringBuilder();
            for (int i = 0; i < sentence.Count; i++)
                segments.Add((CollapsedLength(sentence[i], collapsed), CollapsedLength(element[i], collapsed)));

            return new BlockText(segments, segmentOfLink);
        }

        /// <summary>
        /// Whether a link lies between the node and the block.
        /// </summary>
        private static bool InsideLink(SnapshotNode node, SnapshotNode block, Dictionary<SnapshotNode, bool> links)
        {
            SnapshotNode? ancestor = node.Parent;
            while (ancestor is { IsElement: true } current && !current.Equals(block))
            {
                if (IsLink(current, links))
                    return true;
                ancestor = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// The trimmed length of the text once each whitespace run has become
        /// one space. Only space, tab, line feed, carriage return and form feed
        /// count as whitespace here.
        /// </summary>
        private static int CollapsedLength(StringBuilder text, StringBuilder collapsed)
        {
            collapsed.Clear();
            // Tracks whether the previous character was whitespace, so each run adds only one
            // space.
            bool last = false;
            foreach (ReadOnlyMemory<char> chunk in text.GetChunks())
            {
                ReadOnlySpan<char> span = chunk.Span;
                for (int i = 0; i < span.Length; i++)
                {
                    char c = span[i];
                    bool space = c is '\t' or '\n' or '\f' or '\r' or ' ';
                    if (space)
                    {
                        if (!last)
                            collapsed.Append(' ');
                        last = true;
                    }
                    else
                    {
                        collapsed.Append(c);
                        last = false;
                    }
                }
            }
            // Trimming after collapsing means a leading or trailing run, already one space, is
            // dropped. For example, " a  b " gives "a b", length 3.
            return RuleSupport.JsTrimmedLength(collapsed);
        }
    }
}
