/*
 * A set of accessibility rules. Each rule scans an AccessibilitySnapshot and returns the nodes
 * that fail, and exposes an Id, a list of tags and, for most rules, the computed styles it reads.
 * Rules walk either the snapshot's descendants or its documents in order. Most rules skip nodes
 * that SnapshotVisibility reports as not visible to screen readers, and test names through
 * AccessibleNames, RuleSupport and LanguageSubtags. ControlNames holds the checks shared by the
 * button, input-button, select and label rules, so a change there affects all four. Most rules
 * materialize their results with ToList before returning.
 */
using Dalrotix.Core.Accessibility;
using Dalrotix.Core.Accessibility.Aria;
using Dalrotix.Core.Accessibility.Lang;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// Flags a visible heading whose level is more than one deeper than the previous visible heading in
/// document order. Going back up any number of levels is allowed.
/// </summary>
internal sealed class HeadingOrderRule : IAccessibilityRule
{
    public string Id => "heading-order";
    public IReadOnlyCollection<string> Tags => ["cat.semantics", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Level of the most recent visible heading. It is null until the first one, so the first
        // heading is never flagged whatever its level.
        int? last = null;
        foreach (SnapshotNode node in snapshot.Descendants(cancellationToken))
        {
            if (!node.IsElement) continue;
            int? levelOrNull = RuleSupport.HeadingLevel(node);
            if (levelOrNull is null) continue;
            int level = levelOrNull.Value;

            // Hidden headings are skipped before last is updated, so they are neither flagged nor
            // used as the comparison point for the next visible heading.
            if (!SnapshotVisibility.IsVisibleToScreenReaders(node)) continue;

            // Example: h2 then h4 gives 4 > 2 + 1, so the h4 is flagged; h2 then h3 gives 3 > 3,
            // which is false.
            if (last is { } prev && level > prev + 1)
            {
                yield return node;
            }
            // Updated even for a flagged heading, so in h1, h3, h4 only the h3 is reported,
            // because the h4 is compared with 3.
            last = level;
        }
    }
}

internal sealed partial class PageHasHeadingOneRule : IAccessibilityRule
{
    public string Id => "page-has-heading-one";
    public IReadOnlyCollection<string> Tags => ["cat.semantics", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => [.. SnapshotVisibility.Styles, "opacity"];
    /// <summary>
    /// Bounds are requested because IsOpenDialog reads layout bounds; opacity is added to the
    /// styles for the same check.
    /// </summary>
    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Collected into a list because it is enumerated twice: once for the exemption scan and
        // once for the result.
        List<SnapshotNode> documents = [.. RuleSupport.Documents(snapshot, cancellationToken)];
        // The whole page is exempt, across every document, as soon as any element is an open
        // dialog or a level-one heading visible to screen readers.
        bool exempt = documents
            .SelectMany(d => RuleSupport.DescendantsInDocument(d, cancellationToken))
            .Where(n => n.IsElement)
            .ToList()
            .Any(n => IsOpenDialog(n) || (IsLevelOne(n) && SnapshotVisibility.IsVisibleToScreenReaders(n)));
        if (exempt) return [];

        // Otherwise each document's html element is reported. Documents without one are dropped by
        // OfType, so the result can be empty.
        return documents.Select(RuleSupport.HtmlElement).OfType<SnapshotNode>().ToList();
    }

    /// <summary>A heading of level one, by tag or by role and aria-level.</summary>
    private static bool IsLevelOne(SnapshotNode element) => RuleSupport.HeadingLevel(element) == 1;

    /// <summary>
    /// An element counts as an open dialog only when it declares itself one, has children, is not
    /// hidden for everyone, has layout with opacity other than "0", and has a box of positive size
    /// whose far edges lie past zero.
    /// </summary>
    internal static bool IsOpenDialog(SnapshotNode element)
    {
        // && binds tighter than ||, so the open attribute is required only for a dialog element;
        // role="dialog" or aria-modal="true" count on their own.
        bool declared = element.Attr("role") == "dialog" || element.Attr("aria-modal") == "true"
                        || element.IsElementNamed("dialog") && element.Attr("open") is not null;
        if (!declared || element.Children.Count is 0 || SnapshotVisibility.IsHiddenForEveryone(element)) return false;
        if (element.Layout is not { } layout || layout.Style("opacity") == "0") return false;
        ReadOnlySpan<double> bounds = layout.Bounds;
        // Needs exactly four values, with the third and fourth positive, and with the first plus
        // the third and the second plus the fourth both positive. For example, [-50, 10, 40, 20]
        // fails because -50 + 40 is -10.
        return bounds.Length == 4 && bounds[2] > 0 && bounds[3] > 0 && bounds[0] + bounds[2] > 0 && bounds[1] + bounds[3] > 0;
    }
}

/// <summary>axe-core html-has-lang.</summary>
internal sealed class HtmlHasLangRule : IAccessibilityRule
{
    public string Id => "html-has-lang";
    public IReadOnlyCollection<string> Tags => ["cat.language", "wcag2a", "wcag311", "TTv5", "TT11.a", "EN-301-549", "EN-9.3.1.1", "ACT"];

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Only the html element of snapshot.Root is checked, unlike the rules that visit every
        // document. Without an html element there is no result.
        if (RuleSupport.HtmlElement(snapshot.Root) is not { } root) yield break;
        if (!RuleSupport.IsBlank(root.Attr("lang"))) yield break;
        // A blank lang passes only on an XHTML root with a non-blank xml:lang; otherwise the root
        // is reported.
        if (RuleSupport.IsXhtml(root) && !RuleSupport.IsBlank(root.Attr("xml:lang"))) yield break;
        yield return root;
    }
}

internal sealed class HtmlLangValidRule : IAccessibilityRule
{
    public string Id => "html-lang-valid";
    public IReadOnlyCollection<string> Tags => ["cat.language", "wcag2a", "wcag311", "TTv5", "TT11.a", "EN-301-549", "EN-9.3.1.1", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        foreach (SnapshotNode document in RuleSupport.Documents(snapshot, cancellationToken))
        {
            // Reports a document's html element when either of its language attributes is invalid;
            // documents without an html element are skipped.
            if (RuleSupport.HtmlElement(document) is not { } root || !HasInvalidLang(root)) continue;
            yield return root;
        }
    }

    /// <summary>
    /// Missing or empty attributes are ignored, so an element with neither attribute is not
    /// reported here. A value of only spaces has length and is still passed to
    /// LanguageSubtags.IsValid.
    /// </summary>
    internal static bool HasInvalidLang(SnapshotNode element)
        => new[] { element.Attr("lang"), element.Attr("xml:lang") }
            .Any(value => value is not null && value.Length > 0 && !LanguageSubtags.IsValid(value));
}

internal static class ControlNames
{
    /// <summary>
    /// A control is in scope when it is visible to screen readers and not disabled. A disabled
    /// control stays in scope only if it has no explicit role, or its explicit role is known and
    /// requires a name.
    /// </summary>
    public static bool Applies(SnapshotNode control)
        => SnapshotVisibility.IsVisibleToScreenReaders(control)
           && (control.Attr("disabled") is null || AccessibleNames.ExplicitRole(control) is not { } role
               || AriaTables.Default.TryGetRole(role, out AriaRole definition) && definition.NameRequired);

    /// <summary>
    /// A non-blank title counts as a name even when AccessibleNames.HasName reports none.
    /// </summary>
    public static bool HasName(SnapshotNode control)
        => AccessibleNames.HasName(control) || !RuleSupport.IsBlank(control.Attr("title"));
}

internal sealed class ButtonNameRule : IAccessibilityRule
{
    public string Id => "button-name";
    public IReadOnlyCollection<string> Tags => ["cat.name-role-value", "wcag2a", "wcag412", "section508", "section508.22.a", "TTv5", "TT6.a", "EN-301-549", "EN-9.4.1.2", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElementNamed("button") && ControlNames.Applies(n) && !ControlNames.HasName(n)).ToList();
}

internal sealed class InputButtonNameRule : IAccessibilityRule
{
    /// <summary>
    /// Compared ordinally in Evaluate, so type="Submit" is not matched by this rule.
    /// </summary>
    private static readonly string[] ButtonTypes = ["button", "submit", "reset"];

    public string Id => "input-button-name";
    public IReadOnlyCollection<string> Tags => ["cat.name-role-value", "wcag2a", "wcag412", "section508", "section508.22.a", "TTv5", "TT5.c", "EN-301-549", "EN-9.4.1.2", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElementNamed("input")
            && n.Attr("type") is { } type && ButtonTypes.Contains(type, StringComparer.Ordinal)
            && ControlNames.Applies(n) && !ControlNames.HasName(n)).ToList();
}

internal sealed class SelectNameRule : IAccessibilityRule
{
    public string Id => "select-name";
    public IReadOnlyCollection<string> Tags => ["cat.forms", "wcag2a", "wcag412", "section508", "section508.22.n", "TTv5", "TT5.c", "EN-301-549", "EN-9.4.1.2", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElementNamed("select") && ControlNames.Applies(n) && !ControlNames.HasName(n)).ToList();
}

internal sealed class LabelRule : IAccessibilityRule
{
    /// <summary>
    /// Input types skipped by this rule, compared case-insensitively; an input with no type
    /// attribute is checked.
    /// </summary>
    private static readonly string[] UnlabelledTypes = ["hidden", "image", "button", "submit", "reset"];
    /// <summary>
    /// Roles whose contents count as a widget value rather than label text, as tested in InRange.
    /// </summary>
    private static readonly string[] RangeRoles = ["progressbar", "meter", "slider", "spinbutton", "scrollbar"];

    public string Id => "label";
    public IReadOnlyCollection<string> Tags => ["cat.forms", "wcag2a", "wcag412", "section508", "section508.22.n", "TTv5", "TT5.c", "EN-301-549", "EN-9.4.1.2", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// A textarea or labelable input in scope fails when it has no name, or when its name comes
    /// only from aria-labelledby targets whose text lies entirely inside range widgets.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => (n.IsElementNamed("textarea")
                || (n.IsElementNamed("input") && !IsUnlabelledType(n))) && ControlNames.Applies(n)
            && (!ControlNames.HasName(n) || NamedOnlyByRangeValue(n, cancellationToken))).ToList();

    private static bool IsUnlabelledType(SnapshotNode input)
        => input.Attr("type") is { } type && UnlabelledTypes.Contains(type, StringComparer.OrdinalIgnoreCase);

    private static bool NamedOnlyByRangeValue(SnapshotNode control, CancellationToken cancellationToken)
    {
        string? labelledBy = control.Attr("aria-labelledby");
        // Applies only when aria-labelledby is the sole naming source; a non-blank aria-label or
        // title supplies its own name.
        if (RuleSupport.IsBlank(labelledBy) || !RuleSupport.IsBlank(control.Attr("aria-label")) || !RuleSupport.IsBlank(control.Attr("title"))) return false;
        IdIndex index = IdIndex.Of(control.Snapshot, cancellationToken);
        // Ids are split on whitespace and deduplicated, and each id can resolve to several
        // elements through index.All.
        List<SnapshotNode> targets = [.. labelledBy.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.Ordinal).SelectMany(id => index.All(control, id))];
        // References that resolve to nothing give false, leaving the control judged by HasName
        // alone. Example: aria-labelledby="vol" pointing at a div whose only text "50" sits in a
        // role="slider" child leaves blank outside text, so the control is flagged.
        return targets.Count > 0
               && targets.All(target => RuleSupport.IsBlank(TextOutsideRanges(target, cancellationToken)));
    }

    /// <summary>
    /// Concatenates every text node under the element that has no range-role ancestor between it
    /// and the element.
    /// </summary>
    private static string TextOutsideRanges(SnapshotNode element, CancellationToken cancellationToken)
        => string.Concat(RuleSupport.DescendantsInDocument(element, cancellationToken)
            .Where(n => n.IsText && !InRange(n, element))
            .Select(n => n.NodeValue));

    private static bool InRange(SnapshotNode text, SnapshotNode root)
    {
        // Walks upward from the text's parent and stops before root, so a range role on the
        // referenced element itself is not counted.
        for (SnapshotNode? ancestor = text.Parent; ancestor is { } node && !node.Equals(root); ancestor = node.Parent)
        {
            if (node.IsElement && AccessibleNames.ExplicitRole(node) is { } role && Array.Exists(RangeRoles, r => role == r)) return true;
        }
        return false;
    }
}

internal sealed class LinkNameRule : IAccessibilityRule
{
    /// <summary>
    /// Link roles for which only aria-label, title or aria-labelledby can name the link; the role
    /// is trimmed and lowercased before lookup.
    /// </summary>
    private static readonly HashSet<string> AuthorOnlyRoles = new(StringComparer.Ordinal)
    {
        "alert", "alertdialog", "application", "article", "banner", "blockquote", "caption", "code", "combobox",
        "comment", "complementary", "contentinfo", "definition", "deletion", "dialog", "document", "emphasis",
        "feed", "form", "graphics-document", "graphics-symbol", "grid", "group", "img", "insertion", "list",
        "listbox", "log", "main", "mark", "marquee", "math", "menu", "menubar", "meter", "navigation", "note",
        "paragraph", "progressbar", "radiogroup", "region", "scrollbar", "search", "searchbox", "separator",
        "slider", "spinbutton", "status", "strong", "subscript", "suggestion", "superscript", "tablist",
        "tabpanel", "textbox", "time", "timer", "toolbar", "tree", "treegrid",
    };

    public string Id => "link-name";
    public IReadOnlyCollection<string> Tags => ["cat.name-role-value", "wcag2a", "wcag244", "wcag412", "section508", "section508.22.a", "TTv5", "TT6.a", "EN-301-549", "EN-9.2.4.4", "EN-9.4.1.2", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        // Built lazily, at most once per call, and only when an author-only-role link has
        // aria-labelledby ids to resolve. The ToList makes this happen during Evaluate.
        IdIndex? ids = null;
        // A link needs href and visibility to be checked. With an author-only role it fails unless
        // named by the author; any other link fails only when it has no accessible name and no
        // visible non-blank text inside it.
        return snapshot.Descendants(cancellationToken).Where(n => n.IsElementNamed("a") && n.Attr("href") is not null
            && SnapshotVisibility.IsVisibleToScreenReaders(n)
            && (IsNamedByAuthorOnly(n)
                ? !IsNamedByAuthor(n, (link, id) => (ids ??= IdIndex.Of(snapshot, cancellationToken)).InTree(link, id))
                : !AccessibleNames.HasName(n) && !HasReachableText(n, cancellationToken))).ToList();
    }

    private static bool IsNamedByAuthorOnly(SnapshotNode link)
        => link.Attr("role") is { } role && AuthorOnlyRoles.Contains(RuleSupport.JsTrim(role).ToLowerInvariant());

    private static bool IsNamedByAuthor(SnapshotNode link, Func<SnapshotNode, string, IEnumerable<SnapshotNode>> named)
    {
        // A non-blank aria-label or title is enough, and no ids are resolved.
        if (!RuleSupport.IsBlank(link.Attr("aria-label")) || !RuleSupport.IsBlank(link.Attr("title"))) return true;
        List<SnapshotNode> labelled = [.. (link.Attr("aria-labelledby") ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(id => named(link, id))];
        // When link.Ax is set, at least one referenced element must exist and
        // AccessibleNames.HasName must succeed; otherwise some referenced element must have
        // non-blank text.
        if (link.Ax is not null)
            return labelled.Count > 0 && AccessibleNames.HasName(link);
        return labelled.Any(t => !RuleSupport.IsBlank(t.Text()));
    }

    /// <summary>
    /// Each text node found must be non-blank and itself visible to screen readers.
    /// </summary>
    private static bool HasReachableText(SnapshotNode link, CancellationToken cancellationToken)
        => RuleSupport.DescendantsInDocument(link, cancellationToken)
            .Any(n => n.IsText && !RuleSupport.IsBlank(n.NodeValue) && SnapshotVisibility.IsVisibleToScreenReaders(n));
}

internal sealed class EmptyHeadingRule : IAccessibilityRule
{
    public string Id => "empty-heading";
    public IReadOnlyCollection<string> Tags => ["cat.name-role-value", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Any element with a heading level, whether by tag or by role, counts; visible ones with no
    /// accessible name are reported.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElement && RuleSupport.HeadingLevel(n) is not null
            && SnapshotVisibility.IsVisibleToScreenReaders(n) && !AccessibleNames.HasName(n)).ToList();
}

internal sealed class EmptyTableHeaderRule : IAccessibilityRule
{
    public string Id => "empty-table-header";
    public IReadOnlyCollection<string> Tags => ["cat.name-role-value", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElement && IsHeader(n)
            && SnapshotVisibility.IsVisibleToScreenReaders(n) && !AccessibleNames.HasName(n)).ToList();

    /// <summary>
    /// An explicit role decides on its own: rowheader or columnheader is a header and any other
    /// explicit role is not. Without one, only a th with a blank role attribute qualifies, so a th
    /// whose role attribute is set but yields no explicit role is skipped.
    /// </summary>
    private static bool IsHeader(SnapshotNode element)
    {
        string? role = AccessibleNames.ExplicitRole(element);
        return role is not null
            ? role is "rowheader" or "columnheader"
            : element.IsElementNamed("th") && RuleSupport.IsBlank(element.Attr("role"));
    }
}

internal sealed class TableDuplicateNameRule : IAccessibilityRule
{
    public string Id => "table-duplicate-name";
    public IReadOnlyCollection<string> Tags => ["cat.tables", "best-practice"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Reports a visible table with a non-blank summary that equals the text of its first direct
    /// caption child, compared after collapsing whitespace and ignoring case.
    /// </summary>
    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
        => snapshot.Descendants(cancellationToken).Where(n => n.IsElementNamed("table") && !RuleSupport.IsBlank(n.Attr("summary"))
            && SnapshotVisibility.IsVisibleToScreenReaders(n)
            && AccessibleNames.First(n.Children, c => c.IsElementNamed("caption")) is { } caption
            && string.Equals(Collapse(caption.Text()), Collapse(n.Attr("summary")), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Splits on any whitespace and rejoins with single spaces, so "  Sales\t by  region " becomes
    /// "Sales by region".
    /// </summary>
    private static string Collapse(string value) => string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>axe-core html-xml-lang-mismatch: html elements whose lang and xml:lang have different known primary language subtags.</summary>
internal sealed class HtmlXmlLangMismatchRule : IAccessibilityRule
{
    public string Id => "html-xml-lang-mismatch";
    public IReadOnlyCollection<string> Tags => ["cat.language", "wcag2a", "wcag311", "EN-301-549", "EN-9.3.1.1", "ACT"];
    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, CancellationToken cancellationToken)
    {
        foreach (SnapshotNode document in RuleSupport.Documents(snapshot, cancellationToken))
        {
            if (RuleSupport.HtmlElement(document) is not { } root || !Mismatch(root.Attr("lang"), root.Attr("xml:lang"))) continue;
            yield return root;
        }
    }

    /// <summary>axe isValidLanguage: both attributes present and both primary subtags known.</summary>
    internal static bool Mismatch(string? lang, string? xmlLang)
        => KnownPrimary(lang) is { } primary && KnownPrimary(xmlLang) is { } other
           && !string.Equals(primary, other, StringComparison.Ordinal);

    /// <summary>
    /// Returns the primary subtag only when it is non-empty and listed in LanguageSubtags.All. Null
    /// input or an unknown subtag gives null, which makes Mismatch false, so an unknown value never
    /// causes a report.
    /// </summary>
    internal static string? KnownPrimary(string? value)
    {
        if (value is null) return null;
        string primary = LanguageSubtags.PrimarySubtag(value);
        return primary.Length > 0 && LanguageSubtags.All.Contains(primary) ? primary : null;
    }
}
