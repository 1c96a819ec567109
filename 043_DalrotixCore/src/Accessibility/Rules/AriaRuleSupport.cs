using System.Runtime.CompilerServices;
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Helpers the ARIA rules share - attribute and role vocabularies, the references they name,
/// and the effective role an element is given.
/// </summary>
/// <remarks>
/// Roles and attributes are read from the authored markup rather than the accessibility tree.
/// </remarks>
internal static class AriaRuleSupport
{
    /// <summary>Roles of ARIA 1.2 that axe does not recognise.</summary>
    public static readonly IReadOnlySet<string> RolesAxeDoesNotKnow = new HashSet<string>(StringComparer.Ordinal)
    {
        "doc-pagefooter", "doc-pageheader", "generic", "image"
    };

    /// <summary>
    /// Elements that can receive focus without a <c>tabindex</c>, whatever their other attributes.
    /// </summary>
    private static readonly IReadOnlySet<string> NativelyFocusable = new HashSet<string>(StringComparer.Ordinal)
    {
        "button", "select", "textarea"
    };

    /// <summary>The elements the <c>disabled</c> attribute applies to.</summary>
    private static readonly IReadOnlySet<string> Disableable = new HashSet<string>(StringComparer.Ordinal)
    {
        "button", "input", "select", "textarea", "optgroup", "option", "fieldset"
    };

    /// <summary>
    /// <see cref="AttributesAxeDoesNotKnow"/> - the two <c>aria-*indextext</c> attributes, which
    /// axe's vocabulary lacks.
    /// </summary>
    public static readonly IReadOnlySet<string> AttributesAxeDoesNotKnow = new HashSet<string>(StringComparer.Ordinal)
    {
        "aria-colindextext", "aria-rowindextext"
    };

    /// <summary>Whether <paramref name="name"/> is a global or widget attribute of ARIA 1.2.</summary>
    public static bool IsKnownAttribute(string name) =>
        AriaTables.Default.IsKnownAttribute(name) && !AttributesAxeDoesNotKnow.Contains(name);

    /// <summary>Whether <paramref name="element"/> carries an <c>aria-*</c> attribute.</summary>
    public static bool HasAriaAttribute(SnapshotNode element)
    {
        // Scans the attributes without allocating. The prefix test ignores case, so "ARIA-LABEL"
        // counts as an aria-* attribute.
        for (int i = 0, count = element.AttributeCount; i < count; i++)
        {
            if (element.AttributeName(i).StartsWith("aria-", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>The lower-cased names of <paramref name="element"/>'s <c>aria-*</c> attributes.</summary>
    public static IEnumerable<string> AriaAttributeNames(SnapshotNode element)
    {
        // Elements with no aria-* attribute return a shared empty array, so no iterator is created
        // for them. Most elements take this path.
        if (!HasAriaAttribute(element))
            return Array.Empty<string>();

        return AriaAttributeNamesOf(element);
    }

    /// <summary>
    /// Names are lower-cased so that the ordinal lookups in the vocabulary tables match whatever
    /// case the author wrote.
    /// </summary>
    private static IEnumerable<string> AriaAttributeNamesOf(SnapshotNode element)
    {
        for (int i = 0, count = element.AttributeCount; i < count; i++)
        {
            string name = element.AttributeName(i);
            if (name.StartsWith("aria-", StringComparison.OrdinalIgnoreCase))
                yield return name.ToLowerInvariant();
        }
    }

    /// <summary>The tokens of <paramref name="element"/>'s <c>role</c> attribute.</summary>
    public static string[] RoleTokens(SnapshotNode element) => Tokens(element.Attr("role"));

    /// <summary>
    /// The whitespace-separated tokens of an attribute value, in order. Duplicates are kept.
    /// </summary>
    public static string[] Tokens(string? value) =>
        RuleSupport.IsBlank(value) ? [] : value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Whether <paramref name="role"/> is a role of ARIA 1.2 in this project's scope.</summary>
    public static bool IsKnownRole(string role) => AriaTables.Default.IsKnownRole(role) && !RolesAxeDoesNotKnow.Contains(role);

    /// <summary>Whether <paramref name="role"/> is abstract - an author may not use one.</summary>
    public static bool IsAbstractRole(string role) => AriaTables.Default.TryGetRole(role, out var r) && r.IsAbstract;

    /// <summary>
    /// The role the author gave <paramref name="element"/>: its <c>role</c> token, lower-cased, but
    /// only when it is the <i>only</i> token and a known, non-abstract, non-<c>doc-*</c> role - an
    /// element carrying <c>role="button link"</c> is given neither.
    /// </summary>
    public static string? SingleRole(SnapshotNode element)
    {
        // A missing or blank role gives zero tokens, so it returns null here, as does any list of
        // two or more tokens.
        string[] tokens = RoleTokens(element);
        if (tokens.Length != 1)
            return null;

        // Lower-casing lets "Button" match the ordinal role table. The doc-* roles are never
        // treated as authored roles.
        string role = tokens[0].ToLowerInvariant();
        return IsKnownRole(role) && !IsAbstractRole(role) && !role.StartsWith("doc-", StringComparison.Ordinal) ? role : null;
    }

    /// <summary>
    /// The effective role of <paramref name="element"/> - the role the markup gives it, falling
    /// back to the implicit role of its element: <c>role="none"</c> and <c>role="presentation"</c>
    /// give way to the implicit role when the element carries a global <c>aria-*</c> attribute or
    /// can take focus.
    /// </summary>
    public static string? Role(SnapshotNode element)
    {
        // none or presentation only holds on an element with no global aria-* attribute that
        // cannot take focus. A focusable <button role="none"> still resolves to "button".
        string? role = SingleRole(element);
        if (role == "none" || role == "presentation")
            return !HasGlobalAriaAttribute(element) && !IsFocusable(element) ? role : ImplicitRole(element);

        // An unknown, abstract or multi-token role falls through to the implicit role, so the
        // markup is judged as if it had no role.
        return role ?? ImplicitRole(element);
    }

    /// <summary>
    /// Whether <paramref name="element"/> carries a global <c>aria-*</c> attribute - one the
    /// <c>none</c>/<c>presentation</c> role cannot take away.
    /// </summary>
    public static bool HasGlobalAriaAttribute(SnapshotNode element) =>
        HasAriaAttribute(element)
        && AriaAttributeNamesOf(element).Any(AriaTables.Default.GlobalAttributes.Contains);

    /// <summary>Whether keyboard focus can be set on <paramref name="element"/>.</summary>
    public static bool IsFocusable(SnapshotNode element)
    {
        // Hidden, inert and disabled are checked before tabindex, so a disabled button with
        // tabindex="0" is still not focusable.
        if (!element.IsElement || SnapshotVisibility.IsHiddenForEveryone(element) || IsInert(element) || IsDisabled(element))
            return false;

        // A tabindex of anything is the author directing that decision, on the element itself.
        if (RuleSupport.ParseLeadingInt(element.Attr("tabindex")).HasValue)
            return true;

        // Reached only when no tabindex parses. Any parsed value counts above, including "-1".
        return IsNativelyFocusable(element);
    }

    /// <summary>The role HTML assigns <paramref name="element"/> on its own, if it has one.</summary>
    public static string? ImplicitRole(SnapshotNode element)
    {
        // Content inside svg or math, and the svg element itself, gets no HTML implicit role.
        if (!element.IsElement || IsSvgOrMathDescendant(element))
            return null;

        switch (element.TagName)
        {
            case "a":
            case "area":
                // An href makes a link even when its value is empty. Only a missing href leaves
                // the anchor without a role.
                return element.Attr("href") == null ? null : "link";
            case "article":
                return "article";
            case "aside":
                return "complementary";
            case "button":
                return "button";
            case "datalist":
                return "listbox";
            case "dd":
                return "definition";
            case "details":
                return "group";
            case "dt":
            case "dfn":
                return "term";
            case "dialog":
                return "dialog";
            case "fieldset":
            case "optgroup":
                return "group";
            case "figure":
                return "figure";
            case "footer":
                // A footer or header nested in a sectioning element or main, by tag or by explicit
                // role, is not a page landmark.
                return InSectioningOrMain(element) ? null : "contentinfo";
            case "header":
                return InSectioningOrMain(element) ? null : "banner";
            case "form":
                // form and section become landmarks only when aria-label or a resolvable
                // aria-labelledby names them.
                return HasNamingAttribute(element) ? "form" : null;
            case "section":
                return HasNamingAttribute(element) ? "region" : null;
            case "h1":
            case "h2":
            case "h3":
            case "h4":
            case "h5":
            case "h6":
                return "heading";
            case "hr":
                return "separator";
            case "img":
            {
                // An empty alt, but only where nothing can give the image a name or a focus
                // target: there axe falls back to role="presentation", which the aria-* rules
                // must then look past rather than mistake for authorship.
                string? alt = element.Attr("alt");
                // Only alt="" gives "presentation". A missing alt still gives "img", as does an
                // empty alt on a focusable image or one with a global aria-* attribute.
                return alt is { Length: 0 } && !HasGlobalAriaAttribute(element) && !IsFocusable(element) ? "presentation" : "img";
            }
            case "input":
                return InputRole(element);
            case "li":
                return "listitem";
            case "main":
                return "main";
            case "math":
                return "math";
            case "menu":
            case "ol":
            case "ul":
                return "list";
            case "meter":
                return "meter";
            case "nav":
                return "navigation";
            case "option":
                return "option";
            case "output":
                return "status";
            case "progress":
                return "progressbar";
            case "search":
                return "search";
            case "select":
                // A <select size>greater than one is a list box, as is any that can be picked
                // from several at once.
                return element.Attr("multiple") != null
                    || RuleSupport.ParseLeadingInt(element.Attr("size")) is { } size && size > 1
                        ? "listbox"
                        : "combobox";
            case "summary":
                return "button";
            case "table":
                return "table";
            case "tbody":
            case "thead":
            case "tfoot":
                return "rowgroup";
            case "textarea":
                return "textbox";
            case "tr":
                return "row";
            case "td":
            {
                SnapshotNode? table = Table(element);
                // Only the nearest table decides this, so a td in a plain table nested inside a
                // grid is a "cell".
                return table is { } t && IsGrid(t) ? "gridcell" : "cell";
            }
            case "th":
                return HeaderRole(element);
            default:
                return null;
        }
    }

    /// <summary>
    /// Whether an element of this type is focusable without a <c>tabindex</c>: an anchor or
    /// <c>area</c> counts only with an <c>href</c>, an <c>input</c> unless it is hidden, a
    /// <c>summary</c> only as the first <c>summary</c> child of a <c>details</c> element, and a
    /// <c>details</c> element only when it has no such <c>summary</c>.
    /// </summary>
    private static bool IsNativelyFocusable(SnapshotNode element)
    {
        string tag = element.TagName;
        if (NativelyFocusable.Contains(tag))
            return true;

        switch (tag)
        {
            case "a":
            case "area":
                return element.Attr("href") != null;

            case "input":
                // The type is trimmed and compared without regard to case. A missing type is a
                // text input, and so it is focusable.
                return !string.Equals(element.Attr("type")?.Trim(), "hidden", StringComparison.OrdinalIgnoreCase);

            case "summary":
                // Only the first summary child of a details element is focusable. A second
                // summary, or one outside details, is not.
                if (element.Parent is { } summaryParent
                    && summaryParent.IsElementNamed("details")
                    && FirstSummary(summaryParent) is { } first)
                {
                    return first.Equals(element);
                }

                return false;

            case "details":
                // A details element with no summary child takes focus itself.
                return FirstSummary(element) == null;

            default:
                return false;
        }
    }

    /// <summary>
    /// Children are limited to the details element's own document frame.
    /// </summary>
    private static SnapshotNode? FirstSummary(SnapshotNode details) => details.Children
        .Where(c => c.IsElementNamed("summary") && c.DocumentIndex == details.DocumentIndex)
        .Cast<SnapshotNode?>()
        .FirstOrDefault();

    /// <summary>Whether <paramref name="element"/> is excluded from focus by an <c>inert</c> ancestor.</summary>
    private static bool IsInert(SnapshotNode element)
    {
        // The walk starts at the element itself, so an inert element is excluded, and it stops at
        // the frame boundary.
        for (SnapshotNode? current = element; current is { } c && c.DocumentIndex == element.DocumentIndex; current = c.Parent)
        {
            if (c.IsElement && c.Attr("inert") != null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="element"/> is disabled - the attribute itself, or a fieldset
    /// ancestor whose own legend does not sit above it.
    /// </summary>
    private static bool IsDisabled(SnapshotNode element)
    {
        // disabled has no effect on other tags, whatever an ancestor fieldset says.
        if (!Disableable.Contains(element.TagName))
            return false;

        if (element.Attr("disabled") != null)
            return true;

        SnapshotNode above = element;
        // "above" follows the ancestor one step below the current one. When the walk reaches the
        // fieldset, it holds the fieldset's child on the path back to the element.
        for (SnapshotNode? ancestor = element.Parent; ancestor is { } a && a.DocumentIndex == element.DocumentIndex; above = a, ancestor = a.Parent)
        {
            if (a.IsElementNamed("fieldset") && a.Attr("disabled") != null)
            {
                SnapshotNode? legend = a.Children
                    .Where(c => c.IsElementNamed("legend"))
                    .Cast<SnapshotNode?>()
                    .FirstOrDefault();

                // Only the first legend child is exempt. A button inside that legend stays
                // enabled, but a button inside a second legend is disabled.
                return legend == null || !above.Equals(legend.Value);
            }
        }

        return false;
    }

    /// <summary>
    /// The <c>aria-labelledby</c> / <c>aria-label</c> naming conditions that turn some structural
    /// elements into landmark roles.
    /// </summary>
    private static bool HasNamingAttribute(SnapshotNode element)
    {
        if (!RuleSupport.IsBlank(element.Attr("aria-label")))
            return true;

        string[] labelledBy = Tokens(element.Attr("aria-labelledby"));
        // The name counts when at least one referenced id resolves within the frame to an element
        // whose id matches exactly, case included.
        return labelledBy.Length > 0 && labelledBy.Any(id => FindById(element, id) is { } target && target.Attr("id") is { } targetId && string.Equals(targetId, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// The element with the given <c>id</c> within <paramref name="from"/>'s document frame -
    /// read from the frame's memoised id index, rather than by scanning the whole tree.
    /// </summary>
    public static SnapshotNode? FindById(SnapshotNode from, string id, CancellationToken cancellationToken = default)
    {
        // The lookup is scoped to the frame of "from", so ids in other frames are never returned.
        return IdIndex.Of(from.Snapshot, cancellationToken).First(from, id);
    }

    /// <summary>
    /// Warms the <c>id</c> index ahead of a run of <see cref="FindById"/> lookups.
    /// </summary>
    public static void PrepareIds(AccessibilitySnapshot snapshot, CancellationToken cancellationToken) => IdIndex.Of(snapshot, cancellationToken);

    /// <summary>
    /// Every node of the tree, with the <c>id</c> index prepared - so a rule asking
    /// <see cref="FindById"/> for each reference it meets pays for one index lookup per
    /// reference, never for scanning the tree.
    /// </summary>
    public static IEnumerable<SnapshotNode> Walk(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // The index is warmed before the lazy enumeration starts, so per-node lookups only read
        // it.
        PrepareIds(snapshot, cancellationToken);
        return snapshot.Descendants(cancellationToken);
    }

    /// <summary>Whether an ancestor sits inside a sectioning element or a main landmark.</summary>
    private static bool InSectioningOrMain(SnapshotNode element)
    {
        // The walk stops at the frame boundary and matches either the tag or an explicit single
        // role.
        for (SnapshotNode? ancestor = element.Parent; ancestor is { } a && a.DocumentIndex == element.DocumentIndex; ancestor = a.Parent)
        {
            if (a.IsElement)
            {
                if (a.TagName is "article" or "aside" or "nav" or "section" or "main")
                    return true;

                string? role = SingleRole(a);
                if (role is "article" or "complementary" or "navigation" or "region" or "main")
                    return true;
            }
        }

        return false;
    }

    /// <summary>Whether <paramref name="element"/> is an <c>svg</c> element or lies within an <c>svg</c> or <c>math</c> element.</summary>
    private static bool IsSvgOrMathDescendant(SnapshotNode element)
    {
        for (SnapshotNode? ancestor = element.Parent; ancestor is { } a && a.DocumentIndex == element.DocumentIndex; ancestor = a.Parent)
        {
            if (a.IsElementNamed("svg") || a.IsElementNamed("math"))
                return true;
        }

        // Ancestors are checked first. The svg element itself also has no implicit role.
        return element.IsElementNamed("svg");
    }

    /// <summary>The role an <c>input</c> element maps to, from its type.</summary>
    private static string InputRole(SnapshotNode input)
    {
        // A missing or unrecognised type falls to the default branch, giving textbox, or combobox
        // when a datalist is attached.
        string? type = input.Attr("type")?.Trim().ToLowerInvariant();
        switch (type)
        {
            case "button":
            case "submit":
            case "image":
            case "reset":
                return "button";
            case "checkbox":
                return "checkbox";
            case "radio":
                return "radio";
            case "range":
                return "slider";
            case "number":
                return "spinbutton";
            case "password":
                return "textbox";
            case "search":
                return ListNamesADatalist(input) ? "combobox" : "searchbox";
            default:
                return ListNamesADatalist(input) ? "combobox" : "textbox";
        }
    }

    /// <summary>Whether the <c>list</c> attribute names a <c>datalist</c> that exists.</summary>
    private static bool ListNamesADatalist(SnapshotNode input)
    {
        string? list = input.Attr("list");
        return !RuleSupport.IsBlank(list) && FindById(input, list) is { } datalist && datalist.IsElementNamed("datalist");
    }

    /// <summary>The containing <c>table</c> element, if any.</summary>
    private static SnapshotNode? Table(SnapshotNode cell)
    {
        for (SnapshotNode? current = cell.Parent; current is { } c && c.DocumentIndex == cell.DocumentIndex; current = c.Parent)
        {
            if (c.IsElementNamed("table"))
                return c;
        }

        return null;
    }

    /// <summary>Whether the table is a grid or a treegrid.</summary>
    private static bool IsGrid(SnapshotNode table) => SingleRole(table) is "grid" or "treegrid";

    /// <summary>The role a table header maps to - <c>columnheader</c> or <c>rowheader</c>.</summary>
    private static string HeaderRole(SnapshotNode th)
    {
        string? scope = th.Attr("scope")?.Trim().ToLowerInvariant();
        if (scope is "row" or "rowgroup")
            return "rowheader";

        if (scope is "col" or "colgroup")
            return "columnheader";

        // Headers outside a tr inside a table default to "columnheader".
        if (th.Parent is not { } row || !row.IsElementNamed("tr") || Table(th) is not { } table)
            return "columnheader";

        // A row made only of headers is a row of column headers.
        var cells = row.Children.Where(c => c.IsElementNamed("td") || c.IsElementNamed("th")).ToList();
        if (cells.All(c => c.IsElementNamed("th")))
            return "columnheader";

        // Otherwise the header is a row header when every row of the table has a header, or no
        // cell at all, in its column.
        int column = cells.IndexOf(th);
        // The column is the header's position among td/th in its own row. A row too short to reach
        // that column counts as a match. For example, a th at index 0 is a rowheader when every
        // row begins with th or is empty.
        return Rows(table).All(r =>
        {
            var rowCells = r.Children.Where(c => c.IsElementNamed("td") || c.IsElementNamed("th")).ToList();
            return column >= rowCells.Count || rowCells[column].IsElementNamed("th");
        })
            ? "rowheader"
            : "columnheader";
    }

    /// <summary>
    /// Every <c>tr</c> whose nearest ancestor <c>table</c> is <paramref name="table"/>, in
    /// document order.
    /// </summary>
    /// <remarks>
    /// Memoised per snapshot, as every header of a table asks for the same rows.
    /// </remarks>
    private static SnapshotNode[] Rows(SnapshotNode table)
    {
        // The cache is keyed per snapshot and is held weakly, so it is released with the snapshot.
        var lists = TableRows.GetValue(table.Snapshot, _ => new Dictionary<NodeRef, SnapshotNode[]>());
        // The dictionary is shared between callers, so every access is locked. Rows are computed
        // outside the lock, and TryAdd keeps whichever result lands first.
        lock (lists)
        {
            if (lists.TryGetValue(table.At, out var cached))
                return cached;
        }

        // Requiring the nearest table to be this one leaves out the rows of nested tables.
        var result = RuleSupport.DescendantsInDocument(table, CancellationToken.None)
            .Where(n => n.IsElementNamed("tr") && Table(n) is { } owner && owner.Equals(table))
            .ToArray();

        lock (lists)
        {
            lists.TryAdd(table.At, result);
        }

        return result;
    }

    /// <summary>One row list per table, per snapshot - see <see cref="Rows"/>.</summary>
    private static readonly ConditionalWeakTable<AccessibilitySnapshot, Dictionary<NodeRef, SnapshotNode[]>> TableRows = new();
}
