/*
 * Resolves an element's ARIA role from the snapshot. A role attribute, lowercased and resolved
 * through AriaTables, takes priority. Otherwise the role is the implicit one that AriaTables
 * derives from the HtmlElementFacts built here from the tag name, the direct parent and the
 * attributes. Rules also use this class to test whether a role belongs to a fixed set of widget
 * roles.
 */
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>The snapshot's document-role vocabulary, named so a rule cannot spell it differently.</summary>
internal static class Roles
{
    /// <summary>The explicit role, falling back to the implicit one.</summary>
    public static string? Of(SnapshotNode element) => Explicit(element) ?? Implicit(element);

    /// <summary>
    /// A null role is never widget-typed, and the lookup is case-sensitive against the lowercase
    /// names in WidgetTyped.
    /// </summary>
    public static bool IsWidgetTyped(string? role) => role is not null && WidgetTyped.Contains(role);

    /// <summary>The element's explicit role, falling back to none.</summary>
    public static string? Explicit(SnapshotNode element) =>
        AriaTables.Default.ResolveRoleAttribute(element.Attr("role")?.ToLowerInvariant())?.Name;

    /// <summary>The element's implicit role, as the ARIA tables resolve it from the element's facts.</summary>
    public static string Implicit(SnapshotNode element) => AriaTables.Default.ImplicitRole(Facts(element));

    /// <summary>The element's ARIA-relevant facts, read from the snapshot.</summary>
    public static HtmlElementFacts Facts(SnapshotNode element)
    {
        // Stays null until some context applies, so an element with no context shares the single
        // empty NoContext set instead of allocating its own.
        HashSet<HtmlElementContext>? context = null;
        var parent = element.Parent;

        // Only the direct parent is checked, so an li inside a div inside a ul gets no ChildOfList
        // context.
        if (parent is { } list && (list.IsElementNamed("ul") || list.IsElementNamed("ol") || list.IsElementNamed("menu")))
            (context ??= []).Add(HtmlElementContext.ChildOfList);

        if (parent is { } definitionList && definitionList.IsElementNamed("dl"))
            (context ??= []).Add(HtmlElementContext.ChildOfDl);

        if (element.IsElementNamed("summary") && parent is { } details && details.IsElementNamed("details"))
            (context ??= []).Add(HtmlElementContext.SummaryOfDetails);

        // An attribute holding only JavaScript whitespace counts as no name; any non-blank
        // aria-label, aria-labelledby or title adds HasAccessibleName.
        if (!RuleSupport.IsBlank(element.Attr("aria-label")) || !RuleSupport.IsBlank(element.Attr("aria-labelledby")) || !RuleSupport.IsBlank(element.Attr("title")))
            (context ??= []).Add(HtmlElementContext.HasAccessibleName);

        // size counts only when its leading integer exceeds 1, so size="2x" sets MultipleOrSize
        // while size="1" or size="abc" does not.
        return new HtmlElementFacts(element.TagName)
        {
            HasHref = element.Attr("href") is not null,
            InputType = element.Attr("type"),
            HasList = element.Attr("list") is not null,
            MultipleOrSize = element.Attr("multiple") is not null || RuleSupport.ParseLeadingInt(element.Attr("size")) is > 1,
            Alt = element.Attr("alt"),
            Context = context ?? NoContext,
        };
    }

    private static readonly HashSet<string> WidgetTyped =
    [
        "button", "checkbox", "combobox", "gridcell", "link", "listbox", "menuitem", "menuitemcheckbox", "menuitemradio",
        "option", "progressbar", "radio", "scrollbar", "searchbox", "slider", "spinbutton", "switch", "tab", "tabpanel",
        "textbox", "treeitem",
    ];

    private static readonly IReadOnlySet<HtmlElementContext> NoContext = new HashSet<HtmlElementContext>();
}
