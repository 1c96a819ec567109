/*
 * Builds an immutable index of ARIA roles, attributes and HTML element rules, and answers the
 * engine's lookups from it. Load runs once, on the first read of Default: it deserialises the
 * embedded JSON into private DTOs, and ToTables turns them into the public records. The
 * constructor freezes every lookup with ordinal keys, so names are case-sensitive. Role queries
 * walk the superclass graph through Ancestors, and Collect gathers attribute lists over that walk.
 * Element queries pick the first matching rule for a tag through MatchElement, and ImplicitRole
 * and IsRoleAllowed build on it. Most role lookups index _roles directly, so an unknown role name
 * throws KeyNotFoundException.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Accessibility.Aria;

/// <summary>
/// The WAI-ARIA graph (roles, supported attributes, HTML element rules) with the
/// lookups the accessibility engine needs, loaded from an embedded JSON resource.
/// </summary>
public sealed class AriaTables
{
    /// <summary>
    /// Must equal the manifest name of the embedded JSON, or Load throws InvalidOperationException.
    /// </summary>
    private const string ResourceName = "Dalrotix.Core.Accessibility.Aria.aria-tables.json";

    private readonly FrozenDictionary<string, AriaRole> _roles;
    private readonly FrozenDictionary<string, AriaAttribute> _attributes;
    /// <summary>
    /// Keyed by tag name, so a rule that lists several elements appears under each of them.
    /// </summary>
    private readonly FrozenDictionary<string, HtmlElementRule[]> _elementRules;

    private AriaTables(
        IReadOnlyList<AriaSpecSource> sources,
        Dictionary<string, AriaRole> roles,
        Dictionary<string, AriaAttribute> attributes,
        IReadOnlyList<HtmlElementRule> elementRules)
    {
        Sources = sources;
        _roles = roles.ToFrozenDictionary(StringComparer.Ordinal);
        _attributes = attributes.ToFrozenDictionary(StringComparer.Ordinal);
        ElementRules = elementRules;

        // Flattens each rule into (element, rule) pairs and groups them by element. GroupBy keeps
        // source order, so each array follows ElementRules order, and MatchElement's first-match
        // rule depends on that order. Example: rule A lists ["a", "area"] and rule B lists ["a"];
        // the result is "a" → [A, B] and "area" → [A].
        _elementRules = elementRules
            .SelectMany(rule => rule.Elements.Select(element => (element, rule)))
            .GroupBy(pair => pair.element, StringComparer.Ordinal)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.Select(pair => pair.rule).ToArray(),
                StringComparer.Ordinal);

        // Built from the attributes flagged global in the JSON; SupportedAttributes seeds its set
        // from these names.
        GlobalAttributes = attributes.Values.Where(a => a.IsGlobal).Select(a => a.Name).ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>The tables shipped with this build.</summary>
    public static AriaTables Default => DefaultInstance.Value;

    public IReadOnlyList<AriaSpecSource> Sources { get; }

    public IReadOnlyCollection<AriaRole> Roles => _roles.Values;

    public IReadOnlyCollection<AriaAttribute> Attributes => _attributes.Values;

    public IReadOnlyList<HtmlElementRule> ElementRules { get; }

    /// <summary>Attribute names every role supports (states and properties).</summary>
    public IReadOnlySet<string> GlobalAttributes { get; }

    /// <summary>
    /// On a miss, role is null despite its non-nullable type; the "!" only silences the compiler.
    /// </summary>
    public bool TryGetRole(string name, out AriaRole role) => _roles.TryGetValue(name, out role!);

    public bool TryGetAttribute(string name, out AriaAttribute attribute) => _attributes.TryGetValue(name, out attribute!);

    public bool IsKnownRole(string name) => _roles.ContainsKey(name);

    public bool IsKnownAttribute(string name) => _attributes.ContainsKey(name);

    /// <summary>
    /// A role's canonical definition: a role that is a synonym resolves to the role it names.
    /// </summary>
    public AriaRole Canonical(AriaRole role) =>
        role.SynonymOf is { } canonicalName ? _roles[canonicalName] : role;

    /// <summary>
    /// Resolves an element's <c>role="…"</c> attribute, which is a space-separated
    /// fallback chain. Unknown and abstract tokens are skipped.
    /// </summary>
    public AriaRole? ResolveRoleAttribute(string? value)
    {
        // Null, empty and whitespace-only values all resolve to no role.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps
        // that repeated spaces leave.
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first token that names a known, non-abstract role wins. Matching is ordinal, so
            // a token with different casing is skipped. A synonym role is returned as is, not
            // canonicalised.
            if (_roles.TryGetValue(token, out var role) && !role.IsAbstract)
            {
                return role;
            }
        }

        return null;
    }

    /// <summary>Every ancestor of a role, nearest first, each once.</summary>
    public IReadOnlyList<AriaRole> Ancestors(string roleName)
    {
        var result = new List<AriaRole>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Starts from the direct superclasses of the canonical role, so a synonym reports the
        // ancestors of the role it names. An unknown roleName, or a superclass missing from
        // _roles, throws KeyNotFoundException.
        var queue = new Queue<string>(Canonical(_roles[roleName]).Superclass);

        // The walk is breadth-first, so direct superclasses come before grandparents.
        while (queue.TryDequeue(out var name))
        {
            // Skips names already visited, so a role reached through two paths is listed once and
            // a cycle in the data still ends.
            if (!seen.Add(name)) continue;
            var role = _roles[name];
            result.Add(role);
            foreach (var parent in role.Superclass) queue.Enqueue(parent);
        }

        return result;
    }

    /// <summary>True when <paramref name="roleName"/> is, or derives from, <paramref name="ancestorName"/>.</summary>
    public bool IsA(string roleName, string ancestorName)
    {
        // Both sides are canonicalised, so a synonym counts as its canonical role. Example: if X
        // has SynonymOf Y, IsA("X", "Y") is true.
        var role = Canonical(_roles[roleName]);
        var ancestor = Canonical(_roles[ancestorName]);
        return role.Name == ancestor.Name || Ancestors(role.Name).Any(r => r.Name == ancestor.Name);
    }

    /// <summary>
    /// Prohibited attributes for a role, gathered from the role and its ancestors.
    /// </summary>
    public IReadOnlySet<string> ProhibitedAttributes(string roleName) =>
        Collect(roleName, role => role.Prohibited);

    /// <summary>
    /// Combines the role's own required attributes with those of each ancestor; duplicates collapse
    /// into one entry.
    /// </summary>
    public IReadOnlySet<string> RequiredAttributes(string roleName) =>
        Collect(roleName, role => role.Required);

    /// <summary>
    /// Every attribute the role supports: the global states and properties plus whatever
    /// the role and its ancestors declare. Prohibited attributes always win.
    /// </summary>
    public IReadOnlySet<string> SupportedAttributes(string roleName)
    {
        // Starts from the global attributes, adds what the role and its ancestors declare, then
        // removes prohibited names. Removal comes last, so a prohibited name is dropped even when
        // it is global. Example: if G is global and the role prohibits G, G is not in the result.
        var supported = new HashSet<string>(GlobalAttributes, StringComparer.Ordinal);
        supported.UnionWith(Collect(roleName, role => role.Required.Concat(role.RequiredIfFocusable).Concat(role.Supported)));
        supported.ExceptWith(ProhibitedAttributes(roleName));
        return supported;
    }

    /// <summary>
    /// The first mapping row that matches an element, or null when none does.
    /// </summary>
    public HtmlElementRule? MatchElement(HtmlElementFacts element)
    {
        // The tag lookup is ordinal, so LocalName must use the same casing as the element names in
        // the JSON.
        if (!_elementRules.TryGetValue(element.LocalName, out var rules))
        {
            return null;
        }

        // Rows are tried in file order, so a more specific row must come before a more general one
        // for the same tag.
        foreach (var rule in rules)
        {
            if (Matches(rule.When, element))
            {
                return rule;
            }
        }

        return null;
    }

    /// <summary>
    /// The role an element implies. Rows with a separate role for unnamed elements use it
    /// when the element has no accessible name.
    /// </summary>
    public string? ImplicitRole(HtmlElementFacts element)
    {
        var row = MatchElement(element);
        if (row is null)
        {
            return null;
        }

        // The fallback role applies only when the row defines one and the facts lack
        // HasAccessibleName.
        if (row.ImplicitRoleWithoutName is not null && !element.Context.Contains(HtmlElementContext.HasAccessibleName))
        {
            return row.ImplicitRoleWithoutName;
        }

        return row.ImplicitRole;
    }

    /// <summary>
    /// Whether an element may be given a given role. Unknown and abstract roles are never
    /// allowed; an element with no row, or whose row allows any role, allows every other
    /// role. Deprecated names match through their current name, so consumers find
    /// either spelling.
    /// </summary>
    public bool IsRoleAllowed(HtmlElementFacts element, string roleName)
    {
        // This check runs before the row check, so even an any-role row or an unmapped element
        // rejects unknown and abstract names.
        if (!_roles.TryGetValue(roleName, out var role) || role.IsAbstract)
        {
            return false;
        }

        var row = MatchElement(element);
        // An element with no matching row is treated as unrestricted.
        if (row is null || row.AnyRole)
        {
            return true;
        }

        // Both sides are compared by canonical name, so a row that lists the deprecated X still
        // allows Y when X is a synonym of Y. A listed name missing from _roles throws
        // KeyNotFoundException.
        var canonical = Canonical(role).Name;
        return row.AllowedRoles.Concat(row.NotRecommendedRoles)
            .Any(listed => listed == roleName || Canonical(_roles[listed]).Name == canonical);
    }

    private static bool Matches(HtmlElementCondition when, HtmlElementFacts element)
    {
        // A null condition field means "don't care"; only fields that are set must equal the
        // element's facts.
        if (when.Href is { } hasHref && element.HasHref != hasHref) return false;
        if (when.List is { } hasList && element.HasList != hasList) return false;
        if (when.MultipleOrSize is { } multipleOrSize && element.MultipleOrSize != multipleOrSize) return false;

        // Example: InputType "Foo" lower-cases to "foo", which is not a keyword, so it counts as
        // missing. It matches only if "foo" is in the rule's types or InvalidTypeMatches is set. A
        // null InputType also counts as missing, but a known type outside the list fails.
        if (when.InputTypes is { } types)
        {
            var type = element.InputType?.ToLowerInvariant();
            var missing = type is null || !InputTypeKeywords.Contains(type);
            if ((type is null || !types.Contains(type)) && !(when.InvalidTypeMatches && missing))
            {
                return false;
            }
        }

        if (when.Alt is { } altPresence)
        {
            // Any Alt condition requires the alt attribute to be present. A condition of "empty"
            // then requires a zero-length value, and every other condition string requires a
            // non-empty one.
            if (element.Alt is null) return false;
            var empty = element.Alt.Length == 0;
            if (altPresence == "empty" != empty) return false;
        }

        // Every listed context flag must be present, and none of the NotContext flags may be.
        foreach (var required in when.Context)
        {
            if (!element.Context.Contains(required)) return false;
        }

        foreach (var forbidden in when.NotContext)
        {
            if (element.Context.Contains(forbidden)) return false;
        }

        return true;
    }

    /// <summary>
    /// Gathers an attribute list from a role and its ancestors, in declaration order.
    /// </summary>
    private FrozenSet<string> Collect(string roleName, Func<AriaRole, IEnumerable<string>> select)
    {
        // The role comes first, then its ancestors nearest first. Duplicates across levels
        // collapse, because the result is a set.
        var role = Canonical(_roles[roleName]);
        return select(role).Concat(Ancestors(role.Name).SelectMany(select)).ToFrozenSet(StringComparer.Ordinal);
    }

    #region Loading

    /// <summary>
    /// The input types treated as recognised; any other value, or no value, counts as missing for
    /// the InvalidTypeMatches test in Matches.
    /// </summary>
    private static readonly FrozenSet<string> InputTypeKeywords = new[]
    {
        "hidden", "text", "search", "tel", "url", "email", "password", "date", "month",
        "week", "time", "datetime-local", "number", "range", "color", "checkbox",
        "radio", "file", "submit", "image", "reset", "button",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Lazy runs Load once, even when threads race. If Load throws, Lazy caches the exception and
    /// rethrows it on every later read of Default.
    /// </summary>
    private static readonly Lazy<AriaTables> DefaultInstance = new(Load);

    private sealed record SourceDto(string Title, string Url, string Sections);

    private sealed class AriaTablesFile
    {
        /// <summary>
        /// CamelCase maps JSON keys to these properties, and the string enum converter reads enum
        /// fields such as AriaValueType and HtmlElementContext as names.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() },
        };

        public Dictionary<string, SourceDto> Sources { get; set; } = new();

        public Dictionary<string, AttributeDto> Attributes { get; set; } = new();

        public Dictionary<string, RoleDto> Roles { get; set; } = new();

        public List<ElementDto> Elements { get; set; } = new();

        public AriaTables ToTables()
        {
            // The dictionary key becomes the source's identifier, followed by its title, URL and
            // sections.
            var sources = Sources.Select(s => new AriaSpecSource(s.Key, s.Value.Title, s.Value.Url, s.Value.Sections)).ToList();

            // Kind stays a string in the DTO and is parsed here without regard to case; an unknown
            // kind throws ArgumentException.
            var attributes = Attributes.ToDictionary(
                a => a.Key,
                a => new AriaAttribute(
                    a.Key,
                    a.Value.Source,
                    Enum.Parse<AriaAttributeKind>(a.Value.Kind, ignoreCase: true),
                    a.Value.Type,
                    a.Value.Global,
                    a.Value.Deprecated,
                    a.Value.GlobalUseDeprecated,
                    a.Value.Values,
                    a.Value.Default),
                StringComparer.Ordinal);

            var roles = Roles.ToDictionary(
                r => r.Key,
                r => new AriaRole(
                    r.Key,
                    r.Value.Source,
                    r.Value.SynonymOf,
                    r.Value.Abstract,
                    r.Value.Deprecated,
                    r.Value.Superclass,
                    r.Value.Required,
                    r.Value.RequiredIfFocusable,
                    r.Value.Supported,
                    r.Value.Prohibited,
                    SplitPaths(r.Value.RequiredOwned),
                    SplitPaths(r.Value.RequiredContext),
                    r.Value.NameFrom,
                    r.Value.NameRequired,
                    r.Value.ChildrenPresentational),
                StringComparer.Ordinal);

            var elementRules = Elements.Select(e => e.ToRule()).ToList();
            return new AriaTables(sources, roles, attributes, elementRules);
        }

        /// <summary>
        /// Each path "a &gt; b" becomes ["a", "b"], with the pieces trimmed. The separator needs
        /// its spaces, so "a&gt;b" stays a single entry.
        /// </summary>
        private static List<IReadOnlyList<string>> SplitPaths(List<string> paths) =>
            paths.Select(p => (IReadOnlyList<string>)p.Split(" > ", StringSplitOptions.TrimEntries)).ToList();
    }

    private sealed class ConditionDto
    {
        public bool? Href { get; set; }

        public List<string>? Type { get; set; }

        /// <summary>
        /// Becomes InvalidTypeMatches, which lets an absent or unrecognised input type match this
        /// row.
        /// </summary>
        public bool InvalidType { get; set; }

        public bool? List { get; set; }

        /// <summary>
        /// Compared against the literal "empty" in Matches; any other value means the alt must be
        /// non-empty.
        /// </summary>
        public string? Alt { get; set; }

        public bool? MultipleOrSize { get; set; }

        public List<HtmlElementContext> Context { get; set; } = new();

        public List<HtmlElementContext> NotContext { get; set; } = new();
    }

    private sealed class ElementDto
    {
        public string Id { get; set; } = "";

        public List<string> Elements { get; set; } = new();

        public ConditionDto When { get; set; } = new();

        public string? ImplicitRole { get; set; }

        public string? ImplicitRoleWithoutName { get; set; }

        /// <summary>
        /// Used when the JSON row omits implicitSource.
        /// </summary>
        public string ImplicitSource { get; set; } = "html-aam-1.0";

        public string? AriaRole { get; set; }

        public bool AnyRole { get; set; }

        public List<string> Roles { get; set; } = new();

        public Dictionary<string, string> RoleRequiresAttribute { get; set; } = new();

        public List<string> NotRecommended { get; set; } = new();

        public bool NamingProhibited { get; set; }

        /// <summary>
        /// Left at GlobalAndRole, the zero value, when the JSON row omits it.
        /// </summary>
        public HtmlAriaAllowance Aria { get; set; }

        public List<string> AlsoAllowed { get; set; } = new();

        public List<string> ProhibitedAttributes { get; set; } = new();

        public List<string> NotRecommendedAttributes { get; set; } = new();

        public HtmlElementRule ToRule() => new(
            Id,
            Elements,
            new HtmlElementCondition(
                When.Href,
                When.Type,
                When.InvalidType,
                When.List,
                When.Alt,
                When.MultipleOrSize,
                When.Context,
                When.NotContext),
            ImplicitRole,
            ImplicitRoleWithoutName,
            ImplicitSource,
            AriaRole,
            AnyRole,
            Roles,
            RoleRequiresAttribute,
            NotRecommended,
            NamingProhibited,
            Aria,
            AlsoAllowed,
            ProhibitedAttributes,
            NotRecommendedAttributes);
    }

    private sealed class RoleDto
    {
        public string Source { get; set; } = "";

        public string? SynonymOf { get; set; }

        public bool Abstract { get; set; }

        public bool Deprecated { get; set; }

        public List<string> Superclass { get; set; } = new();

        public List<string> Required { get; set; } = new();

        public List<string> RequiredIfFocusable { get; set; } = new();

        public List<string> Supported { get; set; } = new();

        public List<string> Prohibited { get; set; } = new();

        public List<string> RequiredOwned { get; set; } = new();

        public List<string> RequiredContext { get; set; } = new();

        public List<string> NameFrom { get; set; } = new();

        public bool NameRequired { get; set; }

        public bool ChildrenPresentational { get; set; }
    }

    private sealed class AttributeDto
    {
        public string Source { get; set; } = "";

        public string Kind { get; set; } = "";

        /// <summary>
        /// Read by name through the string enum converter in Options.
        /// </summary>
        public AriaValueType Type { get; set; }

        public bool Global { get; set; }

        public bool Deprecated { get; set; }

        public bool GlobalUseDeprecated { get; set; }

        public List<string> Values { get; set; } = new();

        public string? Default { get; set; }
    }

    private static AriaTables Load()
    {
        // A missing resource gives a null stream, which is turned into a clear error instead of
        // failing later.
        using var stream = typeof(AriaTables).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is missing.");

        // A document that is only the JSON literal null deserialises to null and is rejected here.
        var file = JsonSerializer.Deserialize<AriaTablesFile>(stream, AriaTablesFile.Options)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' deserialised to null.");
        return file.ToTables();
    }

    #endregion
}
