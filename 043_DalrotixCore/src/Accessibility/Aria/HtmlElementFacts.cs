/*
 * The input to element matching: a tag name plus the attributes and context flags that rule
 * conditions test.
 */
namespace Dalrotix.Core.Accessibility.Aria;

/// <summary>The facts about an element that element rules match against.</summary>
public sealed class HtmlElementFacts
{
    public HtmlElementFacts(string localName)
    {
        LocalName = localName;
    }

    public string LocalName { get; }

    public bool HasHref { get; init; }

    /// <summary>
    /// Lower-cased before it is compared, so any casing matches.
    /// </summary>
    public string? InputType { get; init; }

    public bool HasList { get; init; }

    public string? Alt { get; init; }

    public bool MultipleOrSize { get; init; }

    /// <summary>
    /// Empty by default, so a rule that requires a context fails and one that forbids a context
    /// passes.
    /// </summary>
    public IReadOnlySet<HtmlElementContext> Context { get; init; } = new HashSet<HtmlElementContext>();
}
