/*
 * Reports elements that scroll with overflowing content and are visible to screen readers, yet are
 * neither reachable by Tab themselves nor contain anything that is. Evaluate first collects the
 * ids that combobox elements name in aria-owns or aria-controls, keyed by document. It then walks
 * every node once, skipping elements that don't scroll, are hidden, or are combobox popups, and
 * then skipping tabbable or editable ones. Only the remaining elements get a search of their
 * same-document descendants for a tabbable node. Scrolling is judged from layout rects and the
 * overflow styles, which is why Rects and those two styles are requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Rules;

/// Mirrors axe-core's scrollable-region-focusable rule: any element that can scroll,
/// whose content overflows it, and that is visible to AT, must be one a keyboard user
/// can reach (tabindex >= 0) or hold one, so the content is not out of reach of the keyboard.
internal sealed class ScrollableRegionFocusableRule : IAccessibilityRule
{
    // a combobox's listbox/grid/tree/dialog popup scrolls, yet is driven by the owner via
    // aria-activedescendant or aria-selected rather than put in the tab order
    private static readonly string[] PopupRoles = {"listbox", "grid", "tree", "dialog"};

    public string Id => "scrollable-region-focusable";

    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.keyboard", "wcag2a", "wcag211", "wcag213", "TTv5", "TT4.a", "EN-301-549", "EN-9.2.1.1", "EN-9.2.1.3"
    };

    public IReadOnlyCollection<string> ComputedStyles =>
        SnapshotVisibility.Styles.Concat(new[] {"overflow-x", "overflow-y"}).ToArray();

    public SnapshotNeeds Needs => SnapshotNeeds.Rects;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken)
    {
        // The id set is built before the main pass because a popup can come before its combobox in
        // document order.
        var combobox = ComboboxPopupIds(snapshot, cancellationToken);
        var violations = new List<SnapshotNode>();

        foreach (var element in snapshot.Descendants(cancellationToken))
        {
            if (!element.IsElement || !Scrolls(element) || !SnapshotVisibility.IsVisibleToScreenReaders(element) ||
                IsComboboxPopup(element, combobox))
            {
                continue;
            }

            // The cheap self-checks run first, so the descendant walk only happens for real
            // candidates.
            if (Focus.IsTabbable(element) || IsEditable(element))
            {
                continue;
            }

            var hasTabbableDescendant = RuleSupport.DescendantsInDocument(element, cancellationToken)
                .Any(node => node.IsElement && Focus.IsTabbable(node));

            if (!hasTabbableDescendant)
            {
                violations.Add(element);
            }
        }

        return violations;
    }

    private static bool Scrolls(SnapshotNode element)
    {
        if (element.Layout is not SnapshotLayout layout)
        {
            return false;
        }

        var scroll = layout.ScrollRect;
        var client = layout.ClientRect;
        // Indices 2 and 3 are compared as the horizontal and vertical extents. For example,
        // overflow-y auto with scroll height 500 over client height 300 counts as scrolling. Wider
        // content under overflow-x hidden does not.
        if (scroll.Length != 4 || client.Length != 4)
        {
            return false;
        }

        return IsScrollable(layout.Style("overflow-x")) && scroll[2] > client[2] ||
               IsScrollable(layout.Style("overflow-y")) && scroll[3] > client[3];
    }

    /// <summary>
    /// Hidden, visible, a missing style or different casing all count as not scrollable.
    /// </summary>
    private static bool IsScrollable(string? overflow) => overflow == "auto" || overflow == "scroll";

    // a region someone can type into is focusable whether or not it has a tabindex,
    // so it is left out rather than reported as a false positive
    private static bool IsEditable(SnapshotNode element)
    {
        SnapshotNode? node = element;
        while (node is { IsElement: true } current)
        {
            // The nearest explicit value decides. An empty attribute counts as editable, and
            // "false" stops the climb even under an editable ancestor. Any other value keeps
            // climbing.
            switch (current.Attr("contenteditable")?.ToLowerInvariant())
            {
                case "":
                case "true":
                case "plaintext-only":
                    return true;
                case "false":
                    return false;
            }

            node = current.Parent;
        }

        return false;
    }

    private static bool IsComboboxPopup(SnapshotNode element, HashSet<(int, string)> referenced)
    {
        if (!PopupRoles.Contains(AriaRuleSupport.Role(element), StringComparer.Ordinal))
        {
            return false;
        }

        var id = element.Attr("id");
        // Matching on the document index as well means the same id in another document does not
        // match. An empty id is never looked up.
        if (id is { Length: > 0 } && referenced.Contains((element.DocumentIndex, id)))
        {
            return true;
        }

        var ancestor = element.Parent;
        // The climb stops at the first parent that is not an element.
        while (ancestor is { IsElement: true } current)
        {
            if (string.Equals(AriaRuleSupport.Role(current), "combobox", StringComparison.Ordinal))
            {
                return true;
            }

            ancestor = current.Parent;
        }

        return false;
    }

    private static HashSet<(int Document, string Id)> ComboboxPopupIds(
        AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken)
    {
        var referenced = new HashSet<(int, string)>();

        foreach (var element in snapshot.Descendants(cancellationToken))
        {
            if (!element.IsElement || !string.Equals(AriaRuleSupport.Role(element), "combobox", StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var attribute in new[] {"aria-owns", "aria-controls"})
            {
                var references = element.Attr(attribute) ?? "";
                // Splitting with a null separator splits on whitespace. A missing attribute
                // becomes empty and adds nothing.
                foreach (var id in references.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries))
                {
                    referenced.Add((element.DocumentIndex, id));
                }
            }
        }

        return referenced;
    }
}
