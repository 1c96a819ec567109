/*
 * Enumerates casing styles for JSON property names.
 */
namespace Dalrotix.Json;

public enum JsonPropertyCasing
{
    /// <summary>
    /// Value zero, so an unset field defaults to Unknown.
    /// </summary>
    Unknown,
    CamelCase,
    PascalCase,
    SnakeCase,
    KebabCase
}
