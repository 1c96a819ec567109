/*
 * Immutable record describing one ARIA role: synonym, superclasses, required, supported and
 * prohibited lists, ownership and context lists, and naming flags.
 */
namespace Dalrotix.Core.Accessibility.Aria;

/// <summary>
/// Record equality compares each list by the list's own Equals, so two roles with equal contents in
/// separate list instances need not be equal.
/// </summary>
public sealed record AriaRole(
    string Name,
    string Source,
    string? SynonymOf,
    bool IsAbstract,
    bool IsDeprecated,
    IReadOnlyList<string> Superclass,
    IReadOnlyList<string> Required,
    IReadOnlyList<string> RequiredIfFocusable,
    IReadOnlyList<string> Supported,
    IReadOnlyList<string> Prohibited,
    IReadOnlyList<IReadOnlyList<string>> RequiredOwned,
    IReadOnlyList<IReadOnlyList<string>> RequiredContext,
    IReadOnlyList<string> NameFrom,
    bool NameRequired,
    bool ChildrenPresentational);
