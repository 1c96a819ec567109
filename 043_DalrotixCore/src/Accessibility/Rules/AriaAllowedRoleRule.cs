using System.Collections.Frozen;
using Dalrotix.Core;
using Dalrotix.Core.Accessibility.Aria;

namespace Dalrotix.Core.Accessibility.Rules;

/// <summary>
/// <c>aria-allowed-role</c> — an explicit <c>role</c> must name a concrete role, and the host element must
/// be one the role may belong to. Unknown and abstract role tokens are skipped, and the element's
/// implicit role is always allowed. <c>td</c>/<c>th</c>/<c>tr</c>/<c>figure</c> (and rows that take any
/// role) and a <c>div</c> inside a <c>dl</c> may take any role except the restricted DPUB roles
/// (<c>doc-backlink</c>, <c>doc-biblioentry</c>, <c>doc-biblioref</c>, <c>doc-cover</c>,
/// <c>doc-endnote</c>, <c>doc-glossref</c>, <c>doc-noteref</c>).
///
/// <para>
/// The rows whose role list depends on the element's group (the <c>header</c>/<c>footer</c> pair, the
/// <c>menu</c>/<c>ol</c>/<c>ul</c> lists, some <c>input</c> types, <c>li</c> and <c>summary</c>) are
/// adjusted through <see cref="RowOverrides"/>. An image's allowed roles depend on its <c>alt</c>,
/// <c>title</c> and author-supplied name.
/// </para>
///
/// <para>
/// Only reachable elements are reported: an <c>embed</c> needs a layout, and an <c>area</c> counts only
/// when its named <c>map</c> is used by a visible image.
/// </para>
/// </summary>
internal sealed class AriaAllowedRoleRule : IAccessibilityRule
{
    public string Id => "aria-allowed-role";

    public IReadOnlyCollection<string> Tags =>
        ["cat.aria", "best-practice"];

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    /// <summary>
    /// Whether the element carries an author-supplied name: a non-blank <c>aria-label</c>, or an
    /// <c>aria-labelledby</c> token whose referenced element has non-blank text.
    /// </summary>
    private static bool HasAuthorName(SnapshotNode element)
        => !RuleSupport.IsBlank(element.Attr("aria-label")) ||
           AriaRuleSupport.Tokens(element.Attr("aria-labelledby")).Any(id =>
           {
               var referenced = AriaRuleSupport.FindById(element, id);
               return referenced is { } r && !RuleSupport.IsBlank(r.Text());
           });

    /// <summary>
    /// DPUB roles refused on hosts that otherwise take any role.
    /// </summary>
    internal static readonly FrozenSet<string> RestrictedDpubRoles = FrozenSet.ToFrozenSet(
    [
        "doc-backlink", "doc-biblioentry", "doc-biblioref", "doc-cover",
        "doc-endnote", "doc-glossref", "doc-noteref"
    ], StringComparer.Ordinal);

    private static readonly string[] TextInputRoles = ["combobox", "searchbox", "spinbutton"];
    private static readonly string[] ListItemRoles =
    [
        "listitem", "doc-biblioentry", "doc-endnote", "menuitem", "menuitemcheckbox", "menuitemradio",
        "none", "option", "presentation", "radio", "separator", "tab", "treeitem"
    ];

    /// <summary>
    /// Per-row adjustments: <c>Extra</c> roles are allowed in addition to the row's own list;
    /// <c>Only</c>, when set, replaces the row's list entirely.
    /// </summary>
    internal static readonly FrozenDictionary<string, (string[] Extra, string[]? Only)> RowOverrides =
        new Dictionary<string, (string[], string[]?)>(StringComparer.Ordinal)
        {
            ["header-body"] = (["banner", "doc-footnote"], null),
            ["header"] = (["banner", "doc-footnote"], null),
            ["footer-body"] = (["contentinfo"], null),
            ["footer"] = (["contentinfo"], null),
            ["menu"] = (["directory"], null),
            ["ol"] = (["directory"], null),
            ["ul"] = (["directory"], null),
            ["input-email"] = (TextInputRoles, null),
            ["input-search"] = (TextInputRoles, null),
            ["input-tel"] = (TextInputRoles, null),
            ["input-url"] = (TextInputRoles, null),
            ["input-button"] = ([],
            [
                "button", "checkbox", "combobox", "link", "menuitem", "menuitemcheckbox",
                "menuitemradio", "option", "radio", "switch", "tab"
            ]),
            ["input-image"] = ([],
            [
                "button", "link", "menuitem", "menuitemcheckbox", "menuitemradio", "radio", "switch"
            ]),
            ["li"] = ([], ListItemRoles),
            ["li-in-list"] = ([], ListItemRoles),
            ["summary"] = ([], []),
            ["summary-of-details"] = ([], []),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The roles an image with alt text or an author-supplied name may take.
    /// </summary>
    internal static readonly FrozenSet<string> ImageRoles = FrozenSet.ToFrozenSet(
    [
        "img", "button", "checkbox", "doc-cover", "link", "menuitem", "menuitemcheckbox",
        "menuitemradio", "meter", "option", "progressbar", "radio", "scrollbar", "separator",
        "slider", "switch", "tab", "treeitem"
    ], StringComparer.Ordinal);

    /// <summary>The roles every image may take.</summary>
    private static readonly string[] Presentational = ["none", "presentation"];

    public IEnumerable<SnapshotNode> Evaluate(
        AccessibilitySnapshot snapshot,
        CancellationToken cancellationToken)
        => AriaRuleSupport.Walk(snapshot, cancellationToken)
            .Where(n => n.IsElement && Fails(n) && IsReachable(n, cancellationToken))
            .ToList();

    /// <summary>
    /// Fails when any resolved role differs from the implicit role and the element's row refuses
    /// it; an element with no role attribute, or only unknown or abstract tokens, never fails.
    /// </summary>
    internal static bool Fails(SnapshotNode element)
    {
        var tokens = AriaRuleSupport.RoleTokens(element);

        if (tokens.Length == 0) return false;

        // Unknown and abstract role tokens are left to other rules; this rule checks the roles it can resolve.
        var roles = tokens.Select(t => t.ToLowerInvariant()).Where(t => AriaRuleSupport.IsKnownRole(t) && !AriaRuleSupport.IsAbstractRole(t)).ToList();
        if (roles.Count == 0) return false;

        var implicitRole = AriaRuleSupport.ImplicitRole(element);

        // An image's allowed set depends on its alt text, title and author-supplied name.
        if (element.IsElementNamed("img"))
        {
            var allowed = ImageAllowed(element);

            // The implicit role is exempt even when the image's allowed set leaves it out, so
            // role="img" on an image whose implicit role is img passes.
            return roles.Any(r => r != implicitRole && !allowed.Contains(r));
        }

        var row = Row(element);

        // Elements with no row in the element table are not judged at all.
        if (row is null) return false;
        return roles.Any(r => r != implicitRole && !Allows(row, element, r));
    }

    private static bool Allows(HtmlElementRule row, SnapshotNode element, string role)
    {
        // An Only list settles the answer before the any-role and DPUB checks, so an empty Only
        // list, as for summary, refuses every role but the implicit one.
        if (RowOverrides.TryGetValue(row.Id, out var replacement) && replacement.Only is not null)
            return replacement.Only.Contains(role, StringComparer.Ordinal);

        // These tags take any role whatever their row says.
        bool allowsAnyRole = row.AnyRole || element.TagName is "td" or "th" or "tr" or "figure";

        if (allowsAnyRole || element.IsElementNamed("div") && InDl(element))
        {
            return !RestrictedDpubRoles.Contains(role);
        }

        // When no override exists, replacement is the default tuple and Extra is null, hence the
        // null check.
        if (replacement.Extra is not null && replacement.Extra.Contains(role, StringComparer.Ordinal))
            return true;

        if (!row.AllowedRoles.Contains(role, StringComparer.Ordinal) &&
            !IsSynonymListed(row, role))
        {
            return false;
        }

        // A listed role can still fail when the row ties it to an attribute the element does not
        // carry; presence alone counts, so an empty value satisfies it.
        return !row.RoleRequiresAttribute.TryGetValue(role, out var required) ||
               element.Attr(required) is not null;
    }

    /// <summary>
    /// Accepts a role whose canonical form matches a listed role's canonical form, so synonyms of a
    /// listed role pass.
    /// </summary>
    private static bool IsSynonymListed(HtmlElementRule row, string role)
        => AriaTables.Default.TryGetRole(role, out var known) &&
           row.AllowedRoles.Any(listed =>
               AriaTables.Default.TryGetRole(listed, out var r) &&
               AriaTables.Default.Canonical(r).Name == AriaTables.Default.Canonical(known).Name);

    private static HtmlElementRule? Row(SnapshotNode element)
    {
        var type = element.Attr("type");

        // An <input> whose type is absent, "text" or not an HTML input type keyword behaves as a text
        // input, so only such inputs take the `list` variant.
        var lowerType = type?.ToLowerInvariant();
        // An unrecognised type such as "foo" counts as supported, because it falls back to text.
        bool supported = lowerType is null || lowerType is "text" || !IsInputTypeKeyword(lowerType);

        return AriaTables.Default.MatchElement(new(element.TagName)
        {
            HasHref = element.Attr("href") is not null,
            InputType = type,

            // The row keys read attribute presence, not blankness.
            HasList = element.Attr("list") is not null && supported,

            MultipleOrSize = element.Attr("multiple") is not null ||
                RuleSupport.ParseLeadingInt(element.Attr("size")) is { } size && size > 1,

            Alt = element.Attr("alt"),
        });
    }

    private static bool IsInputTypeKeyword(string type)
        => type is "hidden" or "search" or "number" or "submit" or "button" or "text" or "date"
            or "week" or "time" or "file" or "tel" or "url" or "email" or "month" or "range"
            or "image" or "color" or "radio" or "reset" or "password" or "checkbox" or "datetime-local";

    private static IReadOnlySet<string> ImageAllowed(SnapshotNode img)
    {
        var alt = img.Attr("alt");
        // A non-empty alt or an author name opens the full image set; an alt of "" does not.
        if (alt is { Length: > 0 } || HasAuthorName(img)) return ImageRoles;

        var set = new HashSet<string>(Presentational, StringComparer.Ordinal);
        var title = img.Attr("title");

        // With a title but an empty alt, the full set applies minus img and doc-cover; with no alt
        // and no title, only none, presentation and img are allowed; with an empty alt and no
        // title, only none and presentation.
        if (title is { Length: > 0 })
        {
            set.UnionWith(ImageRoles);
            if (alt is not null)
            {
                set.Remove("img");
                set.Remove("doc-cover");
            }
        }
        else if (alt is null)
        {
            set.Add("img");
        }

        return set;
    }

    private static bool InDl(SnapshotNode element)
        => element.Parent is { } parent && parent.IsElementNamed("dl");

    /// <summary>
    /// Whether the element can be reached at all: an <c>embed</c> needs a layout, an <c>area</c> needs a
    /// named <c>map</c> ancestor that a visible image in the same document uses, and everything else must
    /// be visible to screen readers.
    /// </summary>
    private static bool IsReachable(SnapshotNode element, CancellationToken cancellationToken)
    {
        // An embed with no layout is never reported.
        if (element.IsElementNamed("embed") && element.Layout is null) return false;

        if (!element.IsElementNamed("area")) return SnapshotVisibility.IsVisibleToScreenReaders(element);

        var map = element.Parent;
        while (map is { } candidate && !candidate.IsElementNamed("map"))
            map = candidate.Parent;

        // An area outside a map, or in a map with no non-empty name, is never reported.
        if (map is not { } mapElement || mapElement.Attr("name") is not { Length: > 0 } name) return false;

        var root = mapElement;
        // Climbing stops at the document boundary so the usemap search stays inside the map's own
        // document, not a parent frame.
        while (root.Parent is { } up && up.DocumentIndex == mapElement.DocumentIndex)
            root = up;

        return RuleSupport.DescendantsInDocument(root, cancellationToken).Any(n =>
            n.IsElementNamed("img") &&
            string.Equals(n.Attr("usemap"), "#" + name, StringComparison.Ordinal) &&
            SnapshotVisibility.IsVisibleToScreenReaders(n));
    }
}
