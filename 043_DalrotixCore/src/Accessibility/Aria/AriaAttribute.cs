/*
 * Immutable record describing one ARIA attribute: its kind, value type, allowed values, default
 * and global or deprecation flags.
 */
namespace Dalrotix.Core.Accessibility.Aria;

public sealed record AriaAttribute(
    string Name,
    string Source,
    AriaAttributeKind Kind,
    AriaValueType Type,
    bool IsGlobal,
    bool IsDeprecated,
    bool IsGlobalUseDeprecated,
    IReadOnlyList<string> Values,
    string? Default);
