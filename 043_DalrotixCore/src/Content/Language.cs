/*
 * Holds a language's name and code, both optional and settable.
 */
namespace Dalrotix.Core.Content;

public sealed class Language
{
    public string? Name { get; set; }

    public string? Code { get; set; }
}
