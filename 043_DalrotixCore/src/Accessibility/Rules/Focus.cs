using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Keyboard focusability of an element, from its markup alone.
/// </summary>
internal static class Focus
{
    /// <summary>
    /// Determines whether an element takes keyboard focus: natively, or through a valid
    /// <c>tabindex</c>, on rendered content that is not inert or disabled.
    /// </summary>
    public static bool IsFocusable(SnapshotNode element)
    {
        // An area is judged by the visibility of its map, because the area has no rendering of its
        // own.
        if (!element.IsElement || SnapshotVisibility.IsHiddenForEveryone(Rendered(element))
            || IsInert(element) || IsDisabled(element))
        {
            return false;
        }

        // Any tabindex that parses as an integer, negative ones included, makes the element
        // focusable.
        return RuleSupport.ParseLeadingInt(element.Attr("tabindex")).HasValue || IsNativelyFocusable(element);
    }

    /// <summary>
    /// Determines whether an element takes part in sequential keyboard navigation: focusable with
    /// a <c>tabindex</c> that is not negative.
    /// </summary>
    public static bool IsTabbable(SnapshotNode element)
    {
        if (!IsFocusable(element))
        {
            return false;
        }

        // A missing or unparseable tabindex also passes, leaving native focusability decided
        // above.
        return RuleSupport.ParseLeadingInt(element.Attr("tabindex")) is not < 0;
    }

    /// <summary>
    /// Determines whether an element is naturally focusable: a link, button or form control.
    /// </summary>
    public static bool IsNativelyFocusable(SnapshotNode element)
    {
        if (element.IsElementNamed("a") || element.IsElementNamed("area"))
        {
            // Links and image-map areas are focusable only with an href.
            return element.Attr("href") != null;
        }

        if (element.IsElementNamed("input"))
        {
            return !string.Equals(element.Attr("type")?.Trim(), "hidden", StringComparison.OrdinalIgnoreCase);
        }

        if (element.IsElementNamed("button") || element.IsElementNamed("select") || element.IsElementNamed("textarea")
            || element.IsElementNamed("summary"))
        {
            return true;
        }

        // A details element is focusable itself only when it has no summary child, as the summary
        // then takes focus.
        return element.IsElementNamed("details") && !element.Children.Any(c => c.IsElementNamed("summary"));
    }

    /// <summary>
    /// The element whose rendering an element's own is part of: a map's area is rendered by that map.
    /// </summary>
    private static SnapshotNode Rendered(SnapshotNode element)
    {
        if (!element.IsElementNamed("area"))
        {
            return element;
        }

        for (var parent = element.Parent; parent != null; parent = parent.Value.Parent)
        {
            if (!parent.Value.IsElement)
            {
                break;
            }

            if (parent.Value.IsElementNamed("map"))
            {
                return parent.Value;
            }
        }

        return element;
    }

    /// <summary>
    /// Determines whether an element is disabled, which is inherited from an enclosing form field
    /// set up to the fieldset's own leading legend.
    /// </summary>
    public static bool IsDisabled(SnapshotNode element)
    {
        // Only form controls, options and fieldsets can be disabled; a disabled attribute on
        // anything else is ignored.
        if (!IsDisableable(element))
        {
            return false;
        }

        if (element.Attr("disabled") != null)
        {
            return true;
        }

        // child tracks the element below each ancestor, so the legend exemption is checked on the
        // direct child of the fieldset.
        var child = element;
        for (var parent = element.Parent; parent != null; parent = parent.Value.Parent)
        {
            // The walk stops at a non-element such as a document node, so a fieldset in an
            // enclosing document does not disable this one.
            if (!parent.Value.IsElement)
            {
                break;
            }

            if (parent.Value.IsElementNamed("fieldset") && parent.Value.Attr("disabled") != null
                && !IsFirstLegend(parent.Value, child))
            {
                return true;
            }

            child = parent.Value;
        }

        return false;
    }

    /// <summary>
    /// Determines whether an element can be disabled by the form or content model.
    /// </summary>
    private static bool IsDisableable(SnapshotNode element) =>
        element.IsElementNamed("button") || element.IsElementNamed("input") || element.IsElementNamed("select")
        || element.IsElementNamed("textarea") || element.IsElementNamed("optgroup")
        || element.IsElementNamed("option") || element.IsElementNamed("fieldset");

    /// <summary>
    /// Determines whether the specified child is the first legend in the containing fieldset.
    /// </summary>
    private static bool IsFirstLegend(SnapshotNode fieldset, SnapshotNode child) =>
        child.IsElementNamed("legend")
        && fieldset.Children.FirstOrDefault(c => c.IsElementNamed("legend")).Equals(child);

    /// <summary>
    /// Determines whether an element or an ancestor is inert.
    /// </summary>
    private static bool IsInert(SnapshotNode element)
    {
        // An inert ancestor in an enclosing document also counts, as the walk does not stop at
        // document nodes.
        for (SnapshotNode? node = element; node != null; node = node.Value.Parent)
        {
            if (node.Value.IsElement && node.Value.Attr("inert") != null)
            {
                return true;
            }
        }

        return false;
    }
}
